/*
 * Writes the accounts-payable side of a fiscal entry launch, decides whether a stored entry
 * document may be launched, and reshapes a stored document's raw JSON into a payload object for
 * Gestores. The three insert helpers each run one parameterized INSERT on the caller's connection
 * and transaction, so their rows commit or roll back together with the rest of the launch.
 * FindLaunchBlockersAsync runs its checks in a fixed order and stops at the first one that yields
 * messages. BuildGestoresEntryPayload copies fields from the raw "DocumentoFiscal", "Emitente",
 * "Itens" and "DUPLICATAS" sections under new key names and turns the result back into a
 * JsonElement.
 */
using System.Linq;
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    /// <summary>
    /// Inserts one ctp_documento row for a single parcel of an entry note, linked to the note
    /// (noteId) and to fatId; the caller supplies every id, since none is generated here.
    /// </summary>
    private static async Task InsertPayableAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int payableId,
        int payableCode,
        int fatId,
        int noteId,
        int branchId,
        long supplierId,
        FiscalEntryService.LaunchFinancialDefaults defaults,
        FiscalEntryService.LaunchOperation operation,
        FiscalEntryService.LaunchParcel parcel,
        DateOnly issueDate,
        CancellationToken cancellationToken)
    {
        // The postponed due date (data_prorrogacao) reuses @data_vencimento, so it starts equal to
        // the due date. Amount paid is 0 and amount to pay equals valor_original, so a parcel of
        // 150.00 is stored as 0 paid and 150.00 open. Discount, fine and interest flags are 'N'
        // with zero values, and the insert date, time and user columns come from the database
        // clock and constants.
        const string sql = @"insert into ctp_documento (
    id_pagar, cod_filial, cod_pagar, id_pessoa, id_portador, id_documento,
    id_pl_conta, id_nota_ent, id_ent_fat, data_emissao, data_vencimento,
    data_prorrogacao, parcela, nr_documento, nota_fiscal, valor_original,
    valor_pago, valor_pagar, ch_desconto, tipo_desconto, desconto,
    ch_multa, tipo_multa, multa, ch_juros, tipo_juros, juros,
    historico, sit_doc, situacao, data_in, hora_in, use_in, sistema, sit, ok
) values (
    @id_pagar, @cod_filial, @cod_pagar, @id_pessoa, @id_portador, @id_documento,
    @id_pl_conta, @id_nota_ent, @id_ent_fat, @data_emissao, @data_vencimento,
    @data_vencimento, @parcela, @nr_documento, @nota_fiscal, @valor_original,
    0, @valor_original, 'N', 0, 0,
    'N', 0, 0, 'N', 0, 0,
    @historico, 1, 1, current_date, localtime(0), 'MONITOR', 'F', 'A', 'N'
);";

        // Binding the command to the caller's transaction keeps this insert in the same unit of
        // work as the other launch rows; await using disposes the command once the insert
        // finishes.
        await using NpgsqlCommand command = new(sql, connection, transaction);
        command.Parameters.Add("id_pagar", NpgsqlDbType.Integer).Value = payableId;
        command.Parameters.Add("cod_filial", NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("cod_pagar", NpgsqlDbType.Integer).Value = payableCode;
        // The column is bound as Integer, so the long supplier id is narrowed to int here.
        command.Parameters.Add("id_pessoa", NpgsqlDbType.Integer).Value = (int)supplierId;
        command.Parameters.Add("id_portador", NpgsqlDbType.Integer).Value = defaults.PortadorId;
        command.Parameters.Add("id_documento", NpgsqlDbType.Integer).Value = defaults.DocumentTypeId;
        // PlanAccountId is nullable, and .Value throws InvalidOperationException when it is null,
        // so callers must set the plan account before calling.
        command.Parameters.Add("id_pl_conta", NpgsqlDbType.Integer).Value = operation.PlanAccountId!.Value;
        command.Parameters.Add("id_nota_ent", NpgsqlDbType.Integer).Value = noteId;
        command.Parameters.Add("id_ent_fat", NpgsqlDbType.Integer).Value = fatId;
        command.Parameters.Add("data_emissao", NpgsqlDbType.Date).Value = issueDate;
        command.Parameters.Add("data_vencimento", NpgsqlDbType.Date).Value = parcel.DueDate;
        command.Parameters.Add("parcela", NpgsqlDbType.Integer).Value = parcel.Number;
        // The parcel's document string fills both nr_documento and nota_fiscal.
        command.Parameters.Add("nr_documento", NpgsqlDbType.Text).Value = parcel.Document;
        command.Parameters.Add("nota_fiscal", NpgsqlDbType.Text).Value = parcel.Document;
        command.Parameters.Add("valor_original", NpgsqlDbType.Numeric).Value = parcel.Value;
        // The history text is the fixed prefix followed by the parcel document, e.g. document
        // "123" gives "Nota fiscal de entrada 123".
        command.Parameters.Add("historico", NpgsqlDbType.Text).Value = "Nota fiscal de entrada " + parcel.Document;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Inserts one cost-allocation row for a payable, with percentual fixed at 100, so the full
    /// value is charged to the single cost center of the operation. Both CostCenterId and
    /// PlanAccountId must be non-null, or .Value throws.
    /// </summary>
    private static async Task InsertPayableCostRateioAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int rateioId,
        int payableId,
        int branchId,
        FiscalEntryService.LaunchOperation operation,
        decimal value,
        CancellationToken cancellationToken)
    {
        const string sql = @"insert into ctp_custo_rateio (
    id_custo_rateio, cod_filial, id_pagar, valor, percentual, id_custo, id_pl_conta
) values (
    @id_custo_rateio, @cod_filial, @id_pagar, @valor, 100, @id_custo, @id_pl_conta
);";

        await using NpgsqlCommand command = new(sql, connection, transaction);
        command.Parameters.Add("id_custo_rateio", NpgsqlDbType.Integer).Value = rateioId;
        command.Parameters.Add("cod_filial", NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("id_pagar", NpgsqlDbType.Integer).Value = payableId;
        command.Parameters.Add("valor", NpgsqlDbType.Numeric).Value = value;
        command.Parameters.Add("id_custo", NpgsqlDbType.Integer).Value = operation.CostCenterId!.Value;
        command.Parameters.Add("id_pl_conta", NpgsqlDbType.Integer).Value = operation.PlanAccountId!.Value;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Inserts the note-level counterpart of the payable allocation: one
    /// mv_nota_entrada_rateio_custo row at 100 percent for the operation's cost center and plan
    /// account, with tipo fixed at 'P'. As with the payable version, CostCenterId and PlanAccountId
    /// must be set.
    /// </summary>
    private static async Task InsertEntryCostRateioAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int rateioId,
        int noteId,
        int branchId,
        FiscalEntryService.LaunchOperation operation,
        decimal value,
        CancellationToken cancellationToken)
    {
        const string sql = @"insert into mv_nota_entrada_rateio_custo (
    id_ent_rat, cod_filial, id_custo, valor, percentual, id_nota_ent, id_pl_conta, tipo
) values (
    @id_ent_rat, @cod_filial, @id_custo, @valor, 100, @id_nota_ent, @id_pl_conta, 'P'
);";

        await using NpgsqlCommand command = new(sql, connection, transaction);
        command.Parameters.Add("id_ent_rat", NpgsqlDbType.Integer).Value = rateioId;
        command.Parameters.Add("cod_filial", NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("id_custo", NpgsqlDbType.Integer).Value = operation.CostCenterId!.Value;
        command.Parameters.Add("valor", NpgsqlDbType.Numeric).Value = value;
        command.Parameters.Add("id_nota_ent", NpgsqlDbType.Integer).Value = noteId;
        command.Parameters.Add("id_pl_conta", NpgsqlDbType.Integer).Value = operation.PlanAccountId!.Value;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the messages that prevent launching the document; an empty list means no blocker was
    /// found. Checks run in order (workflow status, operation rule, blocked CFOPs, supplier,
    /// special product flows, cost safety, purchase tax rules), and only the first failing group's
    /// messages are returned, so later problems surface only after earlier ones are cleared.
    /// </summary>
    private async Task<IReadOnlyList<string>> FindLaunchBlockersAsync(
        IntegrationSettingsDto settings,
        long documentId,
        CancellationToken cancellationToken)
    {
        FiscalEntryDocumentDto document = await ReadDocumentAsync(settings.Gestores, documentId, cancellationToken);
        // A document not in the ready status is reported through its own Reason, as a single
        // message.
        if (document.WorkflowStatus != FiscalEntryService.ReadyStatus)
        {
            return [document.Reason];
        }

        // The stored copy supplies the operation rule, branch, manual-release flag and raw JSON
        // that the later checks use.
        FiscalEntryService.StoredFiscalEntryDocument stored = await ReadStoredDocumentAsync(settings.Gestores, documentId, cancellationToken);
        if (stored.OperationRule is null)
        {
            return ["A nota fiscal precisa estar vinculada a uma regra CFOP/operacao antes do lancamento."];
        }

        JsonElement raw = stored.RawJson;
        JsonElement emitente = raw.GetPropertyOrDefault("Emitente");
        JsonElement items = raw.GetPropertyOrDefault("Itens");

        // Any CFOP found in the items that is barred from fiscal entry produces one combined
        // message built from the whole list.
        IReadOnlyList<string> cfopsBlockedForFiscalEntry = FiscalEntryService.CfopsBlockedForFiscalEntry(items);
        if (cfopsBlockedForFiscalEntry.Count > 0)
        {
            return [FiscalEntryService.BuildFiscalEntryCfopBlockedMessage(cfopsBlockedForFiscalEntry)];
        }

        // Only the digits of the issuer's CNPJ/CPF are kept. A blank result skips the lookup and
        // falls through to the supplier-not-found message, the same as a lookup that returns no
        // id.
        string supplierCnpj = FiscalEntryService.OnlyDigits(emitente.GetStringOrDefault("CNPJ_CPF", ""));
        long? supplierId = string.IsNullOrWhiteSpace(supplierCnpj) ? null : (await ResolveSupplierIdAsync(settings.Gestores, supplierCnpj, cancellationToken));
        if (!supplierId.HasValue)
        {
            return ["Fornecedor do emitente nao encontrado no Gestores."];
        }

        // When "Itens" is not a JSON array, the item checks receive an empty array instead of
        // failing.
        JsonElement[] itemArray = ((items.ValueKind == JsonValueKind.Array) ? items.EnumerateArray().ToArray() : Array.Empty<JsonElement>());
        IReadOnlyList<string> productSpecialFlowMessages = await ValidateProductSpecialFlowsAsync(settings.Gestores, stored.BranchId, supplierId.Value, itemArray, cancellationToken);
        if (productSpecialFlowMessages.Count > 0)
        {
            return productSpecialFlowMessages;
        }

        IReadOnlyList<FiscalEntryService.ProductCostSafetyBlocker> productCostSafetyBlockers = await ValidateProductCostSafetyAsync(settings.Gestores, stored.BranchId, supplierId.Value, itemArray, cancellationToken);
        // Hard blockers always block. Soft blockers block only while the document has not been
        // manually released. Example: with ManualReleased true and two blockers of which one is
        // HardBlock, only the hard one's message is returned. With ManualReleased false, both
        // messages are returned.
        string[] costBlockerMessages = productCostSafetyBlockers.Where((FiscalEntryService.ProductCostSafetyBlocker blocker) => blocker.HardBlock || !stored.ManualReleased).Select((FiscalEntryService.ProductCostSafetyBlocker blocker) => blocker.Message).ToArray();
        if (costBlockerMessages.Length != 0)
        {
            return costBlockerMessages;
        }

        // When the operation rule and supplier do not call for the product tax rule, the
        // purchase-tax-rule check is skipped and the document has no blockers.
        if (!FiscalEntryService.ShouldUseProductTaxRule(stored.OperationRule, supplierCnpj))
        {
            return Array.Empty<string>();
        }

        // The per-item entry CFOPs are resolved first because the tax-rule validation needs them
        // as input.
        IReadOnlyDictionary<string, string> itemEntryCfops = await ResolveItemEntryCfopsAsync(settings.Gestores, stored.BranchId, itemArray, cancellationToken);
        IReadOnlyList<string> productPurchaseTaxRuleMessages = await ValidateProductPurchaseTaxRulesAsync(settings.Gestores, stored.BranchId, supplierId.Value, itemArray, itemEntryCfops, cancellationToken);
        return productPurchaseTaxRuleMessages;
    }

    /// <summary>
    /// Builds the entry payload from the stored raw JSON, the branch id as a string and the
    /// operation rule. The rule may be null: every field taken from it through ?. then becomes
    /// null, and OBSERVACAO falls back to an empty string. Missing text fields default to "" and
    /// missing numbers to null.
    /// </summary>
    private static JsonElement BuildGestoresEntryPayload(
        JsonElement raw,
        string branchId,
        FiscalEntryOperationRuleDto operationRule)
    {
        // The access key (CHV_NFE) read from this section is written twice, at the top level and
        // again under Chave_nfe.
        JsonElement nfe = raw.GetPropertyOrDefault("DocumentoFiscal");
        JsonElement emitente = raw.GetPropertyOrDefault("Emitente");
        JsonElement items = raw.GetPropertyOrDefault("Itens");
        JsonElement duplicates = raw.GetPropertyOrDefault("DUPLICATAS");
        // DT_ENTRADA is taken from the local clock when the payload is built, not from the
        // document. DT_EMISSAO is parsed from DT_DOC.
        object data = new
        {
            CHV_NFE = nfe.GetStringOrDefault("CHV_NFE", ""),
            COD_FILIAL = branchId,
            ID_CFOP = new
            {
                ID_ITEM = operationRule?.GestoresOperationId,
                CODIGO = operationRule?.GestoresOperationCode
            },
            COD_ET = operationRule?.EntryCfop,
            Chave_nfe = new
            {
                CHAVE = nfe.GetStringOrDefault("CHV_NFE", "")
            },
            NOTA = new
            {
                MODELO = nfe.GetStringOrDefault("COD_MOD", ""),
                NR_NOTA_FISCAL = nfe.GetStringOrDefault("NUM_DOC", ""),
                SERIE_NOTA_FISCAL = nfe.GetStringOrDefault("SER", ""),
                DT_EMISSAO = ParseMixDate(nfe.GetStringOrDefault("DT_DOC", "")),
                DT_ENTRADA = DateOnly.FromDateTime(DateTime.Today),
                OBSERVACAO = operationRule?.EntryCfop ?? string.Empty
            },
            FORNECEDOR = new
            {
                CNPJ_CPF = FiscalEntryService.OnlyDigits(emitente.GetStringOrDefault("CNPJ_CPF", ""))
            },
            TOTAIS = new
            {
                VL_DOCUMENTO = nfe.GetDecimalOrNull("VL_DOC"),
                VL_DESCONTO = nfe.GetDecimalOrNull("VL_DESC"),
                VL_PRODUTOS = nfe.GetDecimalOrNull("VL_MERC"),
                VL_FRETE = nfe.GetDecimalOrNull("VL_FRT"),
                VL_SEGURO = nfe.GetDecimalOrNull("VL_SEG"),
                VL_DESPESA = nfe.GetDecimalOrNull("VL_OUT_DA"),
                VL_BASE_ICMS = nfe.GetDecimalOrNull("VL_BC_ICMS"),
                VL_ICMS = nfe.GetDecimalOrNull("VL_ICMS"),
                VL_BASE_ICMS_ST = nfe.GetDecimalOrNull("VL_BC_ICMS_ST"),
                VL_ICMS_ST = nfe.GetDecimalOrNull("VL_ST"),
                VL_FCP = nfe.GetDecimalOrNull("VL_FCP"),
                VL_FCP_ST = nfe.GetDecimalOrNull("VL_FCP_ST"),
                VL_FCP_ST_RET = nfe.GetDecimalOrNull("VL_FCP_ST_RET"),
                VL_IPI = nfe.GetDecimalOrNull("VL_IPI"),
                VL_PIS = nfe.GetDecimalOrNull("VL_PIS"),
                VL_COFINS = nfe.GetDecimalOrNull("VL_COFINS")
            },
            FINANCEIRO = new
            {
                DUPLICATAS = duplicates.ValueKind == JsonValueKind.Array
                    ? duplicates.EnumerateArray().Select(item => (object)new
                    {
                        // Each duplicate keeps its number and due date as the raw strings from the
                        // source. If "DUPLICATAS" is not an array, the payload gets an empty list.
                        NUM_DOC = item.GetStringOrDefault("NDUP", ""),
                        DATA_VENCTO = item.GetStringOrDefault("DVENC", ""),
                        VL_DUPLICATA = item.GetDecimalOrNull("VDUP")
                    }).ToArray()
                    : Array.Empty<object>()
            },
            ITENS = items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Select(item => (object)new
                {
                    // CFOP_NF and CFOP_ET are both filled from the item's own CFOP; the entry
                    // CFOPs resolved in FindLaunchBlockersAsync are not applied here. The CST
                    // codes pass through the normalize helpers, while the rates and amounts are
                    // copied as decimals or null.
                    NUM_ITEM = item.GetIntOrNull("NUM_ITEM"),
                    COD_ITEM = item.GetStringOrDefault("COD_ITEM", ""),
                    COD_BARRA = item.GetStringOrDefault("COD_BARRA", ""),
                    DESCR_ITEM = item.GetStringOrDefault("DESCR_ITEM", ""),
                    QTD = item.GetDecimalOrNull("QTD"),
                    UNID_VENDA = item.GetStringOrDefault("UNID", ""),
                    VL_ITEM = item.GetDecimalOrNull("VL_ITEM"),
                    VL_DESC = item.GetDecimalOrNull("VL_DESC"),
                    CFOP_NF = item.GetStringOrDefault("CFOP", ""),
                    CFOP_ET = item.GetStringOrDefault("CFOP", ""),
                    ItensTributosTabela = new
                    {
                        CST_ICMS = FiscalEntryService.NormalizeThreeDigitTaxCode(item.GetStringOrDefault("CST_ICMS", "")),
                        VL_BASE_ICMS_ET = item.GetDecimalOrNull("VL_BC_ICMS"),
                        ALIQ_ICMS_ET = item.GetDecimalOrNull("ALIQ_ICMS"),
                        RED_ICMS_ET = item.GetDecimalOrNull("ICMS_REDUCAO"),
                        VL_ICMS_ET = item.GetDecimalOrNull("VL_ICMS"),
                        VALOR_BASE_ICMSST_ET = item.GetDecimalOrNull("VL_BC_ICMS_ST"),
                        PERCENTUAL_MVA_ET = item.GetDecimalOrNull("ST_MVA"),
                        ALIQ_ICMSST_ET = item.GetDecimalOrNull("ALIQ_ST"),
                        VL_ICMSST_ET = item.GetDecimalOrNull("VL_ICMS_ST"),
                        VL_BASE_FCP_ET = item.GetDecimalOrNull("VBCFCP"),
                        PERC_FCP_ET = item.GetDecimalOrNull("PFCP"),
                        VL_FCP_ET = item.GetDecimalOrNull("VFCP"),
                        VL_BASE_FCP_ST_ET = item.GetDecimalOrNull("VBCFCPST"),
                        PERC_FCP_ST_ET = item.GetDecimalOrNull("PFCPST"),
                        VL_FCP_ST_ET = item.GetDecimalOrNull("VFCPST"),
                        VL_BASE_FCP_ST_RET_ET = item.GetDecimalOrNull("VBCFCPSTRET"),
                        PERC_FCP_ST_RET_ET = item.GetDecimalOrNull("PFCPSTRET"),
                        VL_FCP_ST_RET_ET = item.GetDecimalOrNull("VFCPSTRET"),
                        CST_IPI = FiscalEntryService.NormalizeIpiEntryCst(item.GetStringOrDefault("CST_IPI", "")),
                        VL_BASE_IPI_ET = item.GetDecimalOrNull("VL_BC_IPI"),
                        ALIQ_IPI_ET = item.GetDecimalOrNull("ALIQ_IPI"),
                        VL_IPI_ET = item.GetDecimalOrNull("VL_IPI"),
                        CST_PIS = FiscalEntryService.NormalizePisCofinsEntryCst(item.GetStringOrDefault("CST_PIS", "")),
                        VL_BASE_PIS_ET = item.GetDecimalOrNull("VL_BC_PIS"),
                        ALIQ_PIS_ET = item.GetDecimalOrNull("ALIQ_PIS"),
                        VL_PIS_ET = item.GetDecimalOrNull("VL_PIS"),
                        CST_COFINS = FiscalEntryService.NormalizePisCofinsEntryCst(item.GetStringOrDefault("CST_COFINS", "")),
                        VL_BASE_COFINS_ET = item.GetDecimalOrNull("VL_BC_COFINS"),
                        ALIQ_COFINS_ET = item.GetDecimalOrNull("ALIQ_COFINS"),
                        VL_COFINS_ET = item.GetDecimalOrNull("VL_COFINS"),
                        CST_IBSCBS = FiscalEntryService.NormalizeThreeDigitTaxCode(item.GetStringOrDefault("IBS_CBS_CST", "")),
                        COD_CLASS_TRIB = item.GetStringOrDefault("CCLASSTRIB", ""),
                        IBS_VBC = item.GetDecimalOrNull("IBS_VBC"),
                        IBSUF_PIBSUF = item.GetDecimalOrNull("IBS_UF_PIBSUF"),
                        IBSUF_VIBSUF = item.GetDecimalOrNull("IBS_UF_VIBSUF"),
                        IBSUF_PDIF = item.GetDecimalOrNull("IBS_UF_PDIF"),
                        IBSUF_VDIF = item.GetDecimalOrNull("IBS_UF_VDIF"),
                        IBSUF_PREDALIQ = item.GetDecimalOrNull("IBS_UF_PREDALIQ"),
                        IBSUF_PALIQEFET = item.GetDecimalOrNull("IBS_UF_PALIQEFET"),
                        IBSMUN_PIBSMUN = item.GetDecimalOrNull("IBS_MUN_PIBSMUN"),
                        IBSMUN_VIBSMUN = item.GetDecimalOrNull("IBS_MUN_VIBSMUN"),
                        IBSMUN_PDIF = item.GetDecimalOrNull("IBS_MUN_PDIF"),
                        IBSMUN_VDIF = item.GetDecimalOrNull("IBS_MUN_VDIF"),
                        IBSMUN_PREDALIQ = item.GetDecimalOrNull("IBS_MUN_PREDALIQ"),
                        IBSMUN_PALIQEFET = item.GetDecimalOrNull("IBS_MUN_PALIQEFET"),
                        CBS_PCBS = item.GetDecimalOrNull("CBS_PCBS"),
                        CBS_VCBS = item.GetDecimalOrNull("CBS_VCBS"),
                        CBS_PDIF = item.GetDecimalOrNull("CBS_PDIF"),
                        CBS_VDIF = item.GetDecimalOrNull("CBS_VDIF"),
                        CBS_PREDALIQ = item.GetDecimalOrNull("CBS_PREDALIQ"),
                        CBS_PALIQEFET = item.GetDecimalOrNull("CBS_PALIQEFET")
                    }
                }).ToArray()
                : Array.Empty<object>()
        };

        // Serializing the anonymous object and deserializing it as JsonElement turns it into a
        // JsonElement, with JsonOptions applied both ways so the payload follows the same
        // serializer settings as the rest of the service.
        return JsonSerializer.Deserialize<JsonElement>(JsonSerializer.Serialize(data, JsonOptions), JsonOptions);
    }
}
