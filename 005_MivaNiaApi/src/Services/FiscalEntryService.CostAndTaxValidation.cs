/*
 * Checks fiscal entry items against the product registry in the Gestores PostgreSQL database and
 * returns lists of problems instead of throwing. Both methods parse the branch id first, open one
 * connection for the whole batch, and look up each item's active product through the supplier's
 * own item code, using the oldest import mapping row. The cost check converts the invoice quantity
 * and unit cost through the product's purchase fraction, then passes the figures to
 * AddProductCostSafetyBlockers, which fills the shared blocker list. The tax check queries only
 * items whose entry CFOP appears in the given map. Items with no matching product are skipped
 * silently in both methods.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Npgsql;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    /// <summary>
    /// Returns whatever blockers AddProductCostSafetyBlockers adds across all mapped items, so an
    /// empty list also results from empty items or from no item matching a product.
    /// </summary>
    private async Task<IReadOnlyList<ProductCostSafetyBlocker>> ValidateProductCostSafetyAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        long supplierId,
        IReadOnlyList<JsonElement> items,
        CancellationToken cancellationToken)
    {
        // The cod_filial parameter is an integer column, so a non-numeric branch returns one
        // blocker before any database work.
        if (!int.TryParse(branchId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericBranchId))
            return [new ProductCostSafetyBlocker("Filial da nota fiscal nao e numerica para validar custo dos produtos.", true)];

        // Every per-item command shares this connection. Each reader is disposed at the end of its
        // iteration, so only one is open at a time.
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);

        var blockers = new List<ProductCostSafetyBlocker>();

        foreach (var item in items)
        {
            // A missing NUM_ITEM becomes "?", which is used only to label blockers.
            var numeroItem = item.GetIntOrNull("NUM_ITEM")?.ToString(CultureInfo.InvariantCulture) ?? "?";
            // COD_ITEM is matched against ip.codfornecedor. If it is absent, the empty string
            // matches only mappings with an empty code.
            var codigoItem = item.GetStringOrDefault("COD_ITEM", "");

            // A row needs a branch price row and a supplier link in est_fornecedor. A fraction of
            // 0 or null becomes 1, and a blank fraction type becomes 'M'. Prices fall back from
            // branch price to product price to 0. Products that are inactive, deleted (data_ex
            // set) or not in situation 'A' are excluded, and the lowest id_imp_prod wins.
            await using var command = new NpgsqlCommand("""
                select
                    pr.cod_produto,
                    coalesce(pr.desc_produto, ''),
                    coalesce(nullif(ip.fracao, 0), 1),
                    coalesce(nullif(trim(ip.tipo_fracao), ''), 'M'),
                    coalesce(pp.preco_custo, pr.preco_custo, 0),
                    coalesce(pp.preco_compra, pr.preco_compra, 0),
                    coalesce(pp.preco_venda, pr.preco_venda, 0)
                from import_produto ip
                join est_produto pr on pr.id_produto = ip.id_produto
                join est_produto_preco pp on pp.id_produto = ip.id_produto
                                        and pp.cod_filial = ip.cod_filial
                join est_fornecedor ef on ef.cod_filial = ip.cod_filial
                                      and ef.id_pessoa = ip.id_pessoa
                                      and ef.id_produto = ip.id_produto
                where ip.cod_filial = @cod_filial
                  and ip.id_pessoa = @supplier_id
                  and ip.codfornecedor = @supplier_code
                  and coalesce(ip.sit, 'A') = 'A'
                  and coalesce(pr.sit, 'A') = 'A'
                  and coalesce(pr.inativo, 'N') not in ('S', '1', 'T')
                  and pr.data_ex is null
                order by ip.id_imp_prod
                limit 1;
                """, connection);
            command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = numericBranchId;
            command.Parameters.Add("supplier_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = supplierId;
            command.Parameters.Add("supplier_code", NpgsqlTypes.NpgsqlDbType.Text).Value = codigoItem;

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // An unmapped item produces no blocker.
            if (!await reader.ReadAsync(cancellationToken))
                continue;

            var totalItem = DecimalOrZero(item.GetDecimalOrNull("VL_ITEM"));
            var quantidadeItem = ReadFiscalEntryItemQuantity(item);
            var custoUnitarioXml = DecimalOrZero(item.GetDecimalOrNull("VL_UNIT"));
            // If VL_UNIT is missing, it is derived from the total. For example, VL_ITEM 100 with
            // quantity 3 gives 33.333333, rounded to 6 places away from zero. A zero quantity
            // leaves it at 0.
            if (custoUnitarioXml == 0 && quantidadeItem != 0)
                custoUnitarioXml = decimal.Round(totalItem / quantidadeItem, 6, MidpointRounding.AwayFromZero);

            // The ordinals follow the select list order, so reordering the columns breaks these
            // reads.
            var fracaoCompra = reader.GetDecimal(2);
            var tipoFracao = reader.GetString(3);
            var quantidadeConvertida = ConvertFiscalEntryQuantity(
                quantidadeItem,
                fracaoCompra,
                tipoFracao);
            // The unit cost is recomputed against the converted quantity, so it is compared in the
            // product's stock unit rather than the invoice unit.
            var custoUnitarioNota = CalculateConvertedUnitValue(
                totalItem,
                custoUnitarioXml,
                quantidadeConvertida);
            var custoCadastradoAtual = reader.GetDecimal(4);
            var precoCompraAtual = reader.GetDecimal(5);
            var precoVendaAtual = reader.GetDecimal(6);

            AddProductCostSafetyBlockers(
                blockers,
                numeroItem,
                reader.GetInt32(0),
                reader.GetString(1),
                custoUnitarioNota,
                precoVendaAtual,
                custoCadastradoAtual,
                precoCompraAtual,
                fracaoCompra,
                tipoFracao);
        }

        return blockers;
    }

    /// <summary>
    /// Returns one message per mapped item whose product has no resolvable purchase ICMS rule for
    /// the expected CFOP.
    /// </summary>
    public async Task<IReadOnlyList<string>> ValidateProductPurchaseTaxRulesAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        long supplierId,
        IReadOnlyList<JsonElement> items,
        IReadOnlyDictionary<string, string> itemEntryCfops,
        CancellationToken cancellationToken)
    {
        // A non-numeric branch yields a single message without opening a connection.
        if (!int.TryParse(branchId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericBranchId))
            return ["Filial da nota fiscal nao e numerica para validar regra tributaria do produto."];

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);

        var issues = new List<string>();

        foreach (var item in items)
        {
            // The item CFOP is reduced to digits before the map lookup. Items with a blank or
            // unmapped CFOP never reach the database.
            var entryCfop = OnlyDigits(item.GetStringOrDefault("CFOP", ""));
            if (string.IsNullOrWhiteSpace(entryCfop) || !itemEntryCfops.TryGetValue(entryCfop, out var expectedProductCfop))
                continue;

            var numeroItem = item.GetIntOrNull("NUM_ITEM")?.ToString(CultureInfo.InvariantCulture) ?? "?";

            // The lateral subquery picks one rule from the product's own ICMS calculation on the
            // product's branch. It must have tipo 'C', an active header, and a CFOP whose digits
            // equal @entry_cfop. Rules with a blank CST sort last, then the lowest id_calc_uf
            // wins. Because of the left join, the product row still returns with empty strings
            // when no rule exists.
            await using var command = new NpgsqlCommand("""
                select
                    pr.cod_produto,
                    coalesce(pr.desc_produto, ''),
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
                """, connection);
            command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = numericBranchId;
            command.Parameters.Add("supplier_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = supplierId;
            command.Parameters.Add("supplier_code", NpgsqlTypes.NpgsqlDbType.Text).Value = item.GetStringOrDefault("COD_ITEM", "");
            // This parameter holds the mapped product CFOP, not the item's own CFOP. It is
            // compared with digits-only uf.cfop, so a mapped value containing punctuation never
            // matches.
            command.Parameters.Add("entry_cfop", NpgsqlTypes.NpgsqlDbType.Text).Value = expectedProductCfop;

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // An item without a mapped product is not reported.
            if (!await reader.ReadAsync(cancellationToken))
                continue;

            var rule = ResolveProductPurchaseTaxRule(
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4));

            // A null rule means the product exists but its registry lacks a usable purchase rule
            // for that CFOP, so the message names the product code and description.
            if (rule is null)
            {
                issues.Add(
                    $"Item {numeroItem}: produto {reader.GetInt32(0)} - {reader.GetString(1)} nao possui regra ICMS de compra para o CFOP de entrada {expectedProductCfop} no cadastro do produto.");
            }
        }

        return issues;
    }
}
