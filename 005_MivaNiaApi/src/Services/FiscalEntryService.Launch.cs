/*
 * Gathers, inside the caller's open PostgreSQL connection and transaction, the data a fiscal entry
 * launch needs, and writes its installment rows. It reads the active fiscal operation and its
 * financial defaults. It picks an accounting plan through a prioritised fallback query. It matches
 * each supplier item to a linked active product, loading prices and an optional purchase ICMS rule
 * and rejecting products that need special flows. Installments are built from the duplicate array,
 * and new codes are reserved from seg_tabela under a row lock after checking that the counter is
 * not behind the codes already stored. Failures surface as InvalidOperationException, which leaves
 * the caller's transaction to decide whether to roll back.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService
{
    /// <summary>
    /// Returns null when the branch has no active row for the operation id; a null sit counts as
    /// active. Columns 3 to 8 are wrapped in coalesce, so GetString on them never meets NULL. The
    /// three trailing ids stay nullable and are read through IsDBNull.
    /// </summary>
    private static async Task<LaunchOperation?> ReadLaunchOperationAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branchId,
        int operationId,
        CancellationToken cancellationToken)
    {
        const string sql = """
select id_operacao, cod_operacao, desc_operacao,
       coalesce(movimenta_estoque, 'N'),
       coalesce(gera_faturamento, 'N'),
       coalesce(compra_gera_pagar_receber, ''),
       coalesce(sem_pagamento, 'N'),
       coalesce(tipo, ''),
       coalesce(tipo_documento, 'NP'),
       id_local, id_pl_conta, id_custo
from fis_tipo_operacao
where cod_filial = @cod_filial
  and id_operacao = @id_operacao
  and coalesce(sit, 'A') = 'A'
limit 1;
""";

        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("id_operacao", NpgsqlTypes.NpgsqlDbType.Integer).Value = operationId;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // The 'S'/'N' style flags become booleans via IsYes. The tenth constructor argument is
        // always an empty string here, not a column value.
        return new LaunchOperation(
            reader.GetInt32(0),
            reader.GetInt32(1),
            reader.GetString(2),
            IsYes(reader.GetString(3)),
            IsYes(reader.GetString(4)),
            reader.GetString(5),
            IsYes(reader.GetString(6)),
            reader.GetString(7),
            reader.GetString(8),
            string.Empty,
            reader.IsDBNull(9) ? null : reader.GetInt32(9),
            reader.IsDBNull(10) ? null : reader.GetInt32(10),
            reader.IsDBNull(11) ? null : reader.GetInt32(11));
    }

    /// <summary>
    /// Copies carrier, document type and account from the newest active entry note of the same
    /// branch and operation that has all three set. Newer notes win because of the descending id
    /// order.
    /// </summary>
    private static async Task<LaunchFinancialDefaults> ReadLaunchFinancialDefaultsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branchId,
        int operationId,
        LaunchOperation operation,
        CancellationToken cancellationToken)
    {
        const string sql = """
select id_portador, tipo_doc, id_conta
from mv_nota_entrada
where cod_filial = @cod_filial
  and id_operacao = @id_operacao
  and coalesce(sit, 'A') = 'A'
  and id_portador is not null
  and tipo_doc is not null
  and id_conta is not null
order by id_nota_ent desc
limit 1;
""";

        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("id_operacao", NpgsqlTypes.NpgsqlDbType.Integer).Value = operationId;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (await reader.ReadAsync(cancellationToken))
        {
            return new LaunchFinancialDefaults(
                reader.GetInt32(0),
                reader.GetInt32(1),
                reader.GetInt32(2));
        }

        // With no such note, the first two values fall back to fixed constants and the account
        // comes from the operation's PlanAccountId; if that is also null, the launch stops here.
        return new LaunchFinancialDefaults(
            11,
            11,
            operation.PlanAccountId ?? throw new InvalidOperationException("A operacao fiscal nao possui plano de contas."));
    }

    /// <summary>
    /// Returns one accounting plan id by trying three sources in a fixed priority order, and throws
    /// if none of them yields a row.
    /// </summary>
    private static async Task<int> ReadLaunchAccountingPlanIdAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branchId,
        LaunchOperation operation,
        string entryCfop,
        CancellationToken cancellationToken)
    {
        // configured (priority 0) matches the operation's CFOP after stripping non-digits, so a
        // stored '1.102' compares as '1102'. last_used (1) takes the most recently dated entry
        // note not marked 'E'. default_purchase (2) prefers the exact account code over a name
        // match. union all plus order by priority returns the lowest-priority branch that produced
        // a row.
        const string sql = """
with configured as (
    select id_pl_contabil, 0 as priority
    from fis_tipo_operacao_conta
    where cod_filial = @cod_filial
      and id_operacao = @id_operacao
      and nullif(regexp_replace(coalesce(cfop, ''), '[^0-9]', '', 'g'), '') = @entry_cfop
      and id_pl_contabil is not null
    limit 1
),
last_used as (
    select id_pl_contabil, 1 as priority
    from mv_nota_entrada
    where cod_filial = @cod_filial
      and id_operacao = @id_operacao
      and id_pl_contabil is not null
      and coalesce(sit, 'A') <> 'E'
      and (@id_conta is null or id_conta = @id_conta)
    order by data_lancamento desc nulls last, id_nota_ent desc
    limit 1
),
default_purchase as (
    select id_pl_contabil, 2 as priority
    from ciap_plano_conta
    where cod_filial = @cod_filial
      and coalesce(sit, 'A') = 'A'
      and data_ex is null
      and (
            cod_cta = '2.1.01.01.00.00'
         or upper(coalesce(nome_cta, '')) = 'COMPRA DE MERCADORIAS'
      )
    order by case when cod_cta = '2.1.01.01.00.00' then 0 else 1 end,
             id_pl_contabil desc
    limit 1
)
select id_pl_contabil
from (
    select * from configured
    union all
    select * from last_used
    union all
    select * from default_purchase
) source
order by priority
limit 1;
""";

        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("id_operacao", NpgsqlTypes.NpgsqlDbType.Integer).Value = operation.Id;
        command.Parameters.Add("entry_cfop", NpgsqlTypes.NpgsqlDbType.Varchar).Value = entryCfop;
        // Passing DBNull makes '@id_conta is null' true, so last_used then ignores the account
        // filter instead of matching nothing.
        command.Parameters.Add("id_conta", NpgsqlTypes.NpgsqlDbType.Integer).Value =
            operation.PlanAccountId is null ? DBNull.Value : operation.PlanAccountId.Value;

        var value = await command.ExecuteScalarAsync(cancellationToken);
        // Reached only when all three branches are empty; the message tells the user where to
        // configure the account.
        if (value is null or DBNull)
        {
            throw new InvalidOperationException(
                $"Nao encontrei conta contabil fiscal para a operacao {operation.Code} - {operation.Description}. Configure a conta em fis_tipo_operacao_conta ou no plano contabil CIAP antes de lancar a nota.");
        }

        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns one JSON item into a LaunchItem. It looks up the product linked to the supplier's item
    /// code, validates the flags the direct launch supports, and converts quantity and unit value
    /// into the product's unit.
    /// </summary>
    private static async Task<LaunchItem> ResolveLaunchItemAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branchId,
        long supplierId,
        JsonElement item,
        string entryCfop,
        int fallbackLocalId,
        bool useProductTaxRule,
        CancellationToken cancellationToken)
    {
        // A missing COD_ITEM becomes an empty string, which must then literally match
        // codfornecedor or the lookup throws below.
        var supplierCode = item.GetStringOrDefault("COD_ITEM", "");
        // The inner joins require a price row for the same branch and a supplier link for this
        // product, otherwise no row is returned. Prices prefer the branch price table over the
        // product record, defaulting to 0. The lateral subquery picks the product's purchase ('C')
        // ICMS rule for the entry CFOP, preferring rows with a CST and then the lowest id. The
        // left join lets product_tax be absent.
        const string sql = """
select
    ip.id_produto,
    pr.cod_produto,
    coalesce(pr.desc_produto, ''),
    coalesce(pr.id_unidade, 0),
    coalesce(nullif(ip.fracao, 0), 1),
    coalesce(nullif(trim(ip.tipo_fracao), ''), 'M'),
    coalesce(pr.id_local, @fallback_local),
    coalesce(pp.preco_custo, pr.preco_custo, 0),
    coalesce(pp.preco_compra, pr.preco_compra, 0),
    coalesce(pp.preco_venda, pr.preco_venda, 0),
    coalesce(pp.preco_custo_medio, pr.preco_custo_medio, 0),
    coalesce(pp.custo_contabil, pr.custo_contabil, 0),
    coalesce(pr.ncm, ''),
    coalesce(pr.cest, ''),
    coalesce(pr.usa_rentabilidade, 'N'),
    coalesce(pr.usa_grade, 'N'),
    coalesce(pr.usa_serial, 'N'),
    coalesce(pr.controla_lote, 'N'),
    coalesce(pr.usa_combustivel, 'N'),
    coalesce(pr.possui_quebra_perda, 'N'),
    coalesce(pr.tipo_rentabilidade, 'P'),
    coalesce(pr.percentual_perda, 0),
    coalesce(pr.adicionar_perda_estoque, 'N'),
    pr.id_motivo,
    pr.id_setor,
    motivo.id_local,
    coalesce(product_tax.cfop, ''),
    coalesce(product_tax.cst, ''),
    coalesce(product_tax.csosn, '')
from import_produto ip
join est_produto pr on pr.id_produto = ip.id_produto
join est_produto_preco pp on pp.id_produto = ip.id_produto
                        and pp.cod_filial = ip.cod_filial
join est_fornecedor ef on ef.cod_filial = ip.cod_filial
                      and ef.id_pessoa = ip.id_pessoa
                      and ef.id_produto = ip.id_produto
left join cad_motivo motivo on motivo.id_motivo = pr.id_motivo
left join lateral (
    select uf.cfop, uf.cst, uf.csosn
    from cal_icms_uf uf
    join cal_icms ic on ic.id_calc_icms = uf.id_calc_icms
                    and ic.cod_filial = uf.cod_filial
    where uf.id_calc_icms = pr.id_calc_icms
      and uf.cod_filial = pr.cod_filial
      and coalesce(upper(nullif(trim(ic.sit), '')), 'A') = 'A'
      and upper(trim(uf.tipo)) = 'C'
      and regexp_replace(coalesce(uf.cfop, ''), '[^0-9]', '', 'g') = @entry_cfop
    order by case when nullif(trim(coalesce(uf.cst, '')), '') is null then 1 else 0 end,
             uf.id_calc_uf
    limit 1
) product_tax on true
where ip.cod_filial = @cod_filial
  and ip.id_pessoa = @supplier_id
  and ip.codfornecedor = @supplier_code
  and coalesce(ip.sit, 'A') = 'A'
  and coalesce(pr.sit, 'A') = 'A'
  and coalesce(pr.inativo, 'N') not in ('S', '1', 'T')
  and pr.data_ex is null
order by ip.id_imp_prod
limit 1;
""";

        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = branchId;
        command.Parameters.Add("supplier_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = supplierId;
        command.Parameters.Add("supplier_code", NpgsqlTypes.NpgsqlDbType.Varchar).Value = supplierCode;
        command.Parameters.Add("fallback_local", NpgsqlTypes.NpgsqlDbType.Integer).Value = fallbackLocalId;
        command.Parameters.Add("entry_cfop", NpgsqlTypes.NpgsqlDbType.Varchar).Value = entryCfop;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Also thrown when the product exists but is inactive, deleted, or lacks the price or
        // supplier rows the joins need.
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException($"Produto do fornecedor {supplierCode} nao esta vinculado e ativo no Gestores.");
        }

        // Columns 15 to 18 are the grid, serial, lot and fuel flags; any non-empty result blocks
        // the item.
        var unsupportedFlows = UnsupportedProductSpecialFlowFlags(
            reader.GetString(15),
            reader.GetString(16),
            reader.GetString(17),
            reader.GetString(18));
        if (unsupportedFlows.Length > 0)
        {
            throw new InvalidOperationException(
                $"Produto {reader.GetInt32(1)} - {reader.GetString(2)} exige fluxo especial ({string.Join(", ", unsupportedFlows)}) ainda nao liberado para lancamento direto.");
        }

        var useProfitability = IsYes(reader.GetString(14));
        var lossQuebra = IsYes(reader.GetString(19));
        var rentabilityType = reader.GetString(20);
        var lossPercentage = reader.GetDecimal(21);
        // Profitability is accepted only with type 'P', compared case-insensitively; other types
        // abort the launch.
        if (useProfitability && !rentabilityType.Equals("P", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Produto {reader.GetInt32(1)} - {reader.GetString(2)} usa rentabilidade do tipo {rentabilityType}. O lancamento automatico suporta apenas rentabilidade percentual.");
        }

        // Loss handling needs a positive percentage plus both reason and sector ids (columns 23
        // and 24) before it can proceed.
        if (lossQuebra && (lossPercentage <= 0 || reader.IsDBNull(23) || reader.IsDBNull(24)))
        {
            throw new InvalidOperationException(
                $"Produto {reader.GetInt32(1)} - {reader.GetString(2)} possui quebra/perda, mas o cadastro nao tem percentual, motivo e setor completos.");
        }

        var movementFlowFlags = IsYes(reader.GetString(22));
        // The product's purchase rule matters only when useProductTaxRule is set; in that mode a
        // missing rule is fatal. Otherwise the item's own CFOP and CST are used.
        var effectivePurchaseTaxRule = ResolveProductPurchaseTaxRule(
            reader.GetString(26),
            reader.GetString(27),
            reader.GetString(28));
        if (useProductTaxRule && effectivePurchaseTaxRule is null)
        {
            throw new InvalidOperationException(
                $"Produto {reader.GetInt32(1)} - {reader.GetString(2)} nao possui regra ICMS de compra para o CFOP de entrada {entryCfop}. Ajuste a regra tributaria do produto ou altere o modo tributario deste vinculo CFOP.");
        }

        var quantity = ReadFiscalEntryItemQuantity(item);
        var totalValue = item.GetDecimalOrNull("VL_ITEM") ?? 0m;
        var unitValue = item.GetDecimalOrNull("VL_UNIT") ?? 0m;
        // Derives a missing unit value from the total. For example, VL_ITEM 100 with quantity 3
        // gives 33.333333 (6 decimals, away from zero). With quantity 0 the unit value stays 0,
        // which avoids dividing by zero.
        if (unitValue == 0m && quantity != 0m)
        {
            unitValue = decimal.Round(totalValue / quantity, 6, MidpointRounding.AwayFromZero);
        }

        var productFactor = reader.GetDecimal(4);
        var fractionType = reader.GetString(5);
        // The query already turns a zero factor into 1 and a blank fraction type into 'M', so the
        // conversion never receives either.
        var convertedQuantity = ConvertFiscalEntryQuantity(quantity, productFactor, fractionType);
        var convertedUnitValue = CalculateConvertedUnitValue(totalValue, unitValue, convertedQuantity);

        // NCM and CEST from the document win over the product record when not blank. CFOP and CST
        // come from the product rule only when that mode is on and a rule was found.
        return new LaunchItem(
            item,
            reader.GetInt32(0),
            reader.GetInt32(1),
            reader.GetString(2),
            reader.GetInt32(3),
            productFactor,
            fractionType,
            reader.GetInt32(6),
            reader.GetDecimal(7),
            reader.GetDecimal(8),
            reader.GetDecimal(9),
            reader.GetDecimal(10),
            reader.GetDecimal(11),
            FirstNotBlank(item.GetStringOrDefault("NCM", ""), reader.GetString(12)),
            FirstNotBlank(item.GetStringOrDefault("CEST", ""), reader.GetString(13)),
            useProductTaxRule && effectivePurchaseTaxRule is not null
                ? effectivePurchaseTaxRule.EntryCfop
                : entryCfop,
            useProductTaxRule && effectivePurchaseTaxRule is not null
                ? effectivePurchaseTaxRule.IcmsCst
                : NormalizeThreeDigitTaxCode(item.GetStringOrDefault("CST_ICMS", "")),
            quantity,
            convertedQuantity,
            unitValue,
            convertedUnitValue,
            totalValue,
            useProfitability,
            lossQuebra,
            rentabilityType,
            lossPercentage,
            movementFlowFlags,
            reader.IsDBNull(23) ? null : reader.GetInt32(23),
            reader.IsDBNull(24) ? null : reader.GetInt32(24),
            reader.IsDBNull(25) ? null : reader.GetInt32(25));
    }

    /// <summary>
    /// Builds numbered installments from the duplicate array, falling back to one installment for
    /// the whole note.
    /// </summary>
    private static List<LaunchParcel> BuildLaunchParcels(
        JsonElement duplicatas,
        string number,
        DateOnly entryDate,
        decimal totalNote)
    {
        var parcels = new List<LaunchParcel>();
        if (duplicatas.ValueKind == JsonValueKind.Array)
        {
            var index = 1;
            foreach (var duplicata in duplicatas.EnumerateArray())
            {
                // Missing or non-positive VDUP entries are skipped without consuming a number. For
                // example, values [0, 50, 50] become parcels 1 and 2.
                var value = duplicata.GetDecimalOrNull("VDUP") ?? 0m;
                if (value <= 0m)
                {
                    continue;
                }

                // A blank NDUP uses the parcel number as the document, and an unparseable DVENC
                // falls back to the entry date.
                parcels.Add(new LaunchParcel(
                    index,
                    FirstNotBlank(duplicata.GetStringOrDefault("NDUP", ""), index.ToString(CultureInfo.InvariantCulture)),
                    ParseIsoDate(duplicata.GetStringOrDefault("DVENC", "")) ?? entryDate,
                    value));
                index++;
            }
        }

        // Only when no duplicate was usable and the total is positive is a single parcel added,
        // using the note number. A zero or negative total yields an empty list.
        if (parcels.Count == 0 && totalNote > 0m)
        {
            parcels.Add(new LaunchParcel(1, number, entryDate, totalNote));
        }

        return parcels;
    }

    /// <summary>
    /// Reserves the next code for a table and branch by incrementing seg_tabela. The table must
    /// have an audit rule, which also drives the pre-check.
    /// </summary>
    private static async Task<int> ReserveGestoresCodeAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branchId,
        string table,
        CancellationToken cancellationToken)
    {
        if (!SequenceAuditRules.TryGetValue(table, out var rule))
        {
            throw new InvalidOperationException($"Tabela '{table}' sem regra de auditoria de sequencia no Gestores.");
        }

        // 'for update' locks the counter row until the caller's transaction ends. Other reservers
        // for the same branch and table therefore wait, and the check and increment below see a
        // value nobody else can change meanwhile.
        const string sqlSelect = """
select seq
from seg_tabela
where cod_filial = @cod_filial
  and tabela = @tabela
for update;
""";

        int currentSequence;
        await using (var select = new NpgsqlCommand(sqlSelect, connection, transaction))
        {
            select.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = branchId;
            select.Parameters.Add("tabela", NpgsqlTypes.NpgsqlDbType.Varchar).Value = table;
            var value = await select.ExecuteScalarAsync(cancellationToken);
            // A missing counter row is fatal rather than created on the fly.
            if (value is null or DBNull)
            {
                throw new InvalidOperationException($"Falta linha de seg_tabela para {table} na filial {branchId}.");
            }
            currentSequence = Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        // Runs before the increment, so a counter that is behind never hands out a code that
        // already exists.
        await EnsureSequenceIsNotBehindAsync(connection, transaction, table, branchId, currentSequence, rule, cancellationToken);

        // Returns the incremented value; a stored seq of 41 yields code 42 and leaves 42 stored.
        const string sqlUpdate = """
update seg_tabela
   set seq = seq + 1
 where cod_filial = @cod_filial
   and tabela = @tabela
returning seq;
""";

        await using var update = new NpgsqlCommand(sqlUpdate, connection, transaction);
        update.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = branchId;
        update.Parameters.Add("tabela", NpgsqlTypes.NpgsqlDbType.Varchar).Value = table;
        var next = await update.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(next, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Compares the counter with the highest code already stored for the branch and throws when the
    /// counter is lower.
    /// </summary>
    private static async Task EnsureSequenceIsNotBehindAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string table,
        int branchId,
        int currentSequence,
        SequenceAuditRule rule,
        CancellationToken cancellationToken)
    {
        // Without a code column, the code is recovered from the id as id minus cod_filial times
        // the multiplier. For example, id 3000042 on branch 3 with multiplier 1000000 gives 42.
        // Otherwise the code column is read directly.
        var codeExpression = rule.CodeColumn is null
            ? $"{QuoteIdentifier(rule.IdColumn)}::bigint - (cod_filial::bigint * @multiplier)"
            : $"{QuoteIdentifier(rule.CodeColumn)}::bigint";

        // Table and column names cannot be bound as parameters, so they are spliced in only after
        // passing QuoteIdentifier.
        var sql = $"""
select max({codeExpression})
from {QuoteIdentifier(table)}
where cod_filial = @cod_filial;
""";

        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = branchId;
        if (rule.CodeColumn is null)
        {
            command.Parameters.Add("multiplier", NpgsqlTypes.NpgsqlDbType.Bigint).Value = rule.Multiplier;
        }

        var value = await command.ExecuteScalarAsync(cancellationToken);
        // An empty table gives max NULL, treated as 0, so any non-negative counter passes.
        var maxUsedCode = value is null or DBNull ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        // Equality passes because the next reserved code is seq + 1, which is above the stored
        // maximum.
        if (currentSequence < maxUsedCode)
        {
            throw new InvalidOperationException(
                $"Sequencia seg_tabela atrasada para {table} na filial {branchId}: seq atual {currentSequence}, maior codigo gravado {maxUsedCode}. Corrija seg_tabela antes de incluir novo registro para evitar duplicidade de PK.");
        }
    }

    /// <summary>
    /// Accepts only letters, digits and underscores, and rejects blank names. char.IsLetterOrDigit
    /// also admits non-ASCII letters. The double quotes make PostgreSQL match the name
    /// case-sensitively.
    /// </summary>
    private static string QuoteIdentifier(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier) || identifier.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
        {
            throw new InvalidOperationException($"Identificador SQL invalido: {identifier}.");
        }

        return $"\"{identifier}\"";
    }

    /// <summary>
    /// Inserts one installment row for the note with tipo fixed to 'P'. The row id is supplied by
    /// the caller, and nothing here checks it for uniqueness.
    /// </summary>
    private static async Task InsertEntryInstallmentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int fatId,
        int noteId,
        int branchId,
        LaunchParcel parcel,
        CancellationToken cancellationToken)
    {
        const string sql = """
insert into mv_nota_entrada_faturamento (
    id_ent_fat, id_nota_ent, documento, parcela, data_vencimento,
    historico, valor, cod_filial, tipo
) values (
    @id_ent_fat, @id_nota_ent, @documento, @parcela, @data_vencimento,
    @historico, @valor, @cod_filial, 'P'
);
""";

        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("id_ent_fat", NpgsqlTypes.NpgsqlDbType.Integer).Value = fatId;
        command.Parameters.Add("id_nota_ent", NpgsqlTypes.NpgsqlDbType.Integer).Value = noteId;
        command.Parameters.Add("documento", NpgsqlTypes.NpgsqlDbType.Varchar).Value = parcel.Document;
        command.Parameters.Add("parcela", NpgsqlTypes.NpgsqlDbType.Integer).Value = parcel.Number;
        command.Parameters.Add("data_vencimento", NpgsqlTypes.NpgsqlDbType.Date).Value = parcel.DueDate;
        // The history text is built from the parcel number alone, so every note's parcel 1 gets
        // the same text.
        command.Parameters.Add("historico", NpgsqlTypes.NpgsqlDbType.Varchar).Value = $"Parcela {parcel.Number} da nota fiscal";
        command.Parameters.Add("valor", NpgsqlTypes.NpgsqlDbType.Numeric).Value = parcel.Value;
        command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = branchId;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
