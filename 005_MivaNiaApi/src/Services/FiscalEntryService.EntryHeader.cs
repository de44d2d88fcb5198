/*
 * Inserts one header row into mv_nota_entrada inside a transaction the caller already holds, built
 * from the fiscal document JSON, the first launch item, the operation, financial defaults and the
 * parcel list. InsertGestoresEntryHeaderAsync creates the command, calls AddCommonHeaderParameters
 * to bind the document-level amounts, then binds identifiers, dates, tax rates and financial
 * fields before running the insert. Several named parameters feed more than one column, so the
 * same amounts land in both the conf_* and the plain columns. Audit and payment-term columns are
 * fixed literals in the SQL.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    /// <summary>
    /// Runs on the caller's connection and transaction, so the row commits or rolls back together
    /// with the caller's other writes. noteId and noteCode come from the caller and are stored
    /// unchanged; nothing is read back.
    /// </summary>
    private static async Task InsertGestoresEntryHeaderAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int noteId,
        int noteCode,
        int branchId,
        LaunchOperation operation,
        LaunchFinancialDefaults defaults,
        int accountingPlanId,
        long supplierId,
        JsonElement fiscalDocument,
        IReadOnlyList<LaunchItem> items,
        IReadOnlyList<LaunchParcel> parcels,
        bool shouldGenerateFinancial,
        DateOnly issueDate,
        DateOnly entryDate,
        CancellationToken cancellationToken)
    {
        // items must not be empty: First() throws InvalidOperationException otherwise. The
        // header's CFOP and the PIS, COFINS and ICMS rates come from this first item only.
        var primaryItem = items.First();
        var totalNote = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_DOC"));
        // Named parameters repeat in the values list: @icms_base through @total_nota fill both the
        // conf_* columns and their plain twins, @vfcpst fills conf_st_fcp as well as vfcpst, and
        // @pis_base also fills pis_cofins_base. data_in and hora_in take the server's current date
        // and time to the second, and use_in, sistema, sit and situacao_documento are constants.
        // The discount, fine and interest flags are fixed at 'N' with zero values.
        await using var command = new NpgsqlCommand("""
insert into mv_nota_entrada (
    id_nota_ent, cod_filial, id_operacao, cod_nota_ent, numero, modelo, serie,
    data_emissao, data_lancamento, conf_icms_base, conf_icms_valor, conf_st_base,
    conf_st_valor, conf_st_fcp, conf_frete, conf_seguro, conf_outras_despesas,
    conf_ipi, conf_desconto, conf_total_prod, conf_total_nota, cfop, chave,
    icms_base, icms_valor, st_base, st_valor, frete, seguro, outras_despesas,
    ipi, desconto, total_prod, total_nota, pis_base, pis_valor, cofins_base,
    cofins_valor, vfcp, vfcpst, vfcpstret, data_in, hora_in, use_in, sistema, sit, id_pessoa,
    situacao_documento, tipo_documento, pis_cofins_base, pis_aliq, cofins_aliq,
    icms_aliq, id_local, valor_faturar, vencimento, tipo_doc, id_portador,
    id_conta, id_pl_contabil, historico, fatura, parcelas, ch_desconto, tipo_desconto,
    fat_desconto, ch_multa, tipo_multa, fat_multa, ch_juros, tipo_juros,
    fat_juros, cf, ok, id_condicao, abater_icms_desonerado
) values (
    @id_nota_ent, @cod_filial, @id_operacao, @cod_nota_ent, @numero, @modelo, @serie,
    @data_emissao, @data_lancamento, @icms_base, @icms_valor, @st_base,
    @st_valor, @vfcpst, @frete, @seguro, @outras_despesas,
    @ipi, @desconto, @total_prod, @total_nota, @cfop, @chave,
    @icms_base, @icms_valor, @st_base, @st_valor, @frete, @seguro, @outras_despesas,
    @ipi, @desconto, @total_prod, @total_nota, @pis_base, @pis_valor, @cofins_base,
    @cofins_valor, @vfcp, @vfcpst, @vfcpstret, current_date, localtime(0), 'MONITOR', 'F', 'A', @id_pessoa,
    '00', @tipo_documento, @pis_base, @pis_aliq, @cofins_aliq,
    @icms_aliq, @id_local, @valor_faturar, @vencimento, @tipo_doc, @id_portador,
    @id_conta, @id_pl_contabil, @historico, @fatura, @parcelas, 'N', 0,
    0, 'N', 0, 0, 'N', 0,
    0, 'N', 'N', 0, @abater_icms_desonerado
);
""", connection, transaction);

        // Adds the shared amount parameters the SQL references, so it must run before
        // ExecuteNonQueryAsync.
        AddCommonHeaderParameters(command, fiscalDocument);
        command.Parameters.Add("id_nota_ent", NpgsqlDbType.Integer).Value = noteId;
        command.Parameters.Add("cod_filial", NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("id_operacao", NpgsqlDbType.Integer).Value = operation.Id;
        command.Parameters.Add("cod_nota_ent", NpgsqlDbType.Integer).Value = noteCode;
        // A missing NUM_DOC, COD_MOD or SER is stored as an empty string, not as null.
        command.Parameters.Add("numero", NpgsqlDbType.Text).Value = fiscalDocument.GetStringOrDefault("NUM_DOC", "");
        command.Parameters.Add("modelo", NpgsqlDbType.Text).Value = fiscalDocument.GetStringOrDefault("COD_MOD", "");
        command.Parameters.Add("serie", NpgsqlDbType.Text).Value = fiscalDocument.GetStringOrDefault("SER", "");
        command.Parameters.Add("data_emissao", NpgsqlDbType.Date).Value = issueDate;
        command.Parameters.Add("data_lancamento", NpgsqlDbType.Date).Value = entryDate;
        command.Parameters.Add("cfop", NpgsqlDbType.Text).Value = primaryItem.EntryCfop;
        command.Parameters.Add("chave", NpgsqlDbType.Text).Value = NormalizeFiscalAccessKey(fiscalDocument.GetStringOrDefault("CHV_NFE", ""));
        // The cast is unchecked by default, so a supplierId above int.MaxValue would wrap silently
        // rather than throw.
        command.Parameters.Add("id_pessoa", NpgsqlDbType.Integer).Value = (int)supplierId;
        // Falls back to "NP" when the operation has no document type.
        command.Parameters.Add("tipo_documento", NpgsqlDbType.Text).Value = FirstNotBlank(operation.DocumentType, "NP");
        // A rate missing from the first item's raw JSON is stored as 0 rather than null, even when
        // other items carry a different rate.
        command.Parameters.Add("pis_aliq", NpgsqlDbType.Numeric).Value = primaryItem.Raw.GetDecimalOrNull("ALIQ_PIS") ?? 0;
        command.Parameters.Add("cofins_aliq", NpgsqlDbType.Numeric).Value = primaryItem.Raw.GetDecimalOrNull("ALIQ_COFINS") ?? 0;
        command.Parameters.Add("icms_aliq", NpgsqlDbType.Numeric).Value = primaryItem.Raw.GetDecimalOrNull("ALIQ_ICMS") ?? 0;
        // The operation must have a stock location; a null LocalId throws
        // InvalidOperationException here.
        command.Parameters.Add("id_local", NpgsqlDbType.Integer).Value = operation.LocalId!.Value;
        // Null when no payables are generated. Otherwise the sum of the parcels, e.g. 100.00 +
        // 50.50 gives 150.50; an empty parcel list gives 0.
        command.Parameters.Add("valor_faturar", NpgsqlDbType.Numeric).Value = shouldGenerateFinancial ? parcels.Sum(parcel => parcel.Value) : DBNull.Value;
        // Uses the first parcel in list order, not the earliest date, and falls back to the entry
        // date when there are no parcels. It is filled even when no payables are generated.
        command.Parameters.Add("vencimento", NpgsqlDbType.Date).Value = parcels.FirstOrDefault()?.DueDate ?? entryDate;
        // These four ids come from the defaults and the accounting plan argument as given; no
        // lookup or check happens here.
        command.Parameters.Add("tipo_doc", NpgsqlDbType.Integer).Value = defaults.DocumentTypeId;
        command.Parameters.Add("id_portador", NpgsqlDbType.Integer).Value = defaults.PortadorId;
        command.Parameters.Add("id_conta", NpgsqlDbType.Integer).Value = defaults.PlanAccountId;
        command.Parameters.Add("id_pl_contabil", NpgsqlDbType.Integer).Value = accountingPlanId;
        // With NUM_DOC "123" this gives "Nota fiscal 123 lancada pelo Monitor Fiscal."; when
        // NUM_DOC is missing, the empty string leaves two spaces between "fiscal" and "lancada".
        command.Parameters.Add("historico", NpgsqlDbType.Text).Value = $"Nota fiscal {fiscalDocument.GetStringOrDefault("NUM_DOC", "")} lancada pelo Monitor Fiscal.";
        command.Parameters.Add("fatura", NpgsqlDbType.Text).Value = fiscalDocument.GetStringOrDefault("NUM_DOC", "");
        // Counts the parcels even when shouldGenerateFinancial is false, so it can be non-zero
        // while valor_faturar is null.
        command.Parameters.Add("parcelas", NpgsqlDbType.Integer).Value = parcels.Count;
        // No payment condition is linked (0), and deducting exempted ICMS is turned off ('N') for
        // every header.
        command.Parameters.Add("id_condicao", NpgsqlDbType.Integer).Value = 0;
        command.Parameters.Add("abater_icms_desonerado", NpgsqlDbType.Text).Value = "N";
        // This uses the indexer because total_nota was already added by AddCommonHeaderParameters,
        // so that call must come first; the value is the same VL_DOC amount held in totalNote.
        command.Parameters["total_nota"].Value = totalNote;
        // Any database error propagates as an exception, and rolling back is left to whoever owns
        // the transaction.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Binds the document-level amounts whose names match the @ placeholders in the header insert.
    /// DecimalOrZero turns each missing field into 0, so these amount columns never receive null.
    /// </summary>
    private static void AddCommonHeaderParameters(NpgsqlCommand command, JsonElement fiscalDocument)
    {
        // For example, a document without VL_BC_ICMS stores 0 in both icms_base and
        // conf_icms_base, because the SQL uses this one parameter for both columns.
        command.Parameters.Add("icms_base", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_BC_ICMS"));
        command.Parameters.Add("icms_valor", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_ICMS"));
        command.Parameters.Add("st_base", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_BC_ICMS_ST"));
        command.Parameters.Add("st_valor", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_ST"));
        command.Parameters.Add("vfcp", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_FCP"));
        // This value is reused for conf_st_fcp, so the checked and the stored FCP-ST amounts are
        // always equal.
        command.Parameters.Add("vfcpst", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_FCP_ST"));
        command.Parameters.Add("vfcpstret", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_FCP_ST_RET"));
        command.Parameters.Add("frete", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_FRT"));
        command.Parameters.Add("seguro", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_SEG"));
        command.Parameters.Add("outras_despesas", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_OUT_DA"));
        command.Parameters.Add("ipi", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_IPI"));
        command.Parameters.Add("desconto", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_DESC"));
        command.Parameters.Add("total_prod", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_MERC"));
        // total_nota is assigned again after all parameters are added, using the same VL_DOC
        // reading.
        command.Parameters.Add("total_nota", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_DOC"));
        // The PIS and COFINS bases are always 0 here, and pis_cofins_base reuses this parameter.
        // Only their values come from the document.
        command.Parameters.Add("pis_base", NpgsqlDbType.Numeric).Value = 0;
        // A document without VL_PIS or VL_COFINS stores 0 for that value, next to the zero base
        // bound just before it.
        command.Parameters.Add("pis_valor", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_PIS"));
        command.Parameters.Add("cofins_base", NpgsqlDbType.Numeric).Value = 0;
        command.Parameters.Add("cofins_valor", NpgsqlDbType.Numeric).Value = DecimalOrZero(fiscalDocument.GetDecimalOrNull("VL_COFINS"));
    }
}
