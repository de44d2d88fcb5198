/*
 * Checks the invoice items from a MixFiscal JSON against the Gestores product registry and returns
 * messages in Portuguese that explain why each item cannot be posted automatically. One Gestores
 * connection is opened per call, and one lookup query runs for each item by supplier code, branch
 * and supplier. Each matched product is checked in order: special-flow flags first, then
 * rentability settings, then quebra/perda settings. The method collects all problems rather than
 * stopping at the first one.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    public async Task<IReadOnlyList<string>> ValidateSupportedItemsAsync(
        IReadOnlyList<JsonElement> items,
        GestoresConnectionSettingsDto settings,
        string branchId,
        long supplierId,
        CancellationToken cancellationToken)
    {
        // An empty item list is reported as a single blocking message rather than as an empty
        // result, so callers never read "no items" as "all items valid".
        if (items.Count == 0)
        {
            return ["JSON da MixFiscal nao trouxe itens da nota."];
        }

        // One connection is shared by every per-item query and is disposed when the method
        // returns.
        await using var gestoresConnection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await gestoresConnection.OpenAsync(cancellationToken);

        var messages = new List<string>();
        foreach (var item in items)
        {
            // Items without a supplier code are skipped silently, so they produce no message.
            var supplierCode = item.GetStringOrDefault("COD_ITEM", "");
            if (string.IsNullOrWhiteSpace(supplierCode))
            {
                continue;
            }

            // The inner joins mean a product only matches if it has a price row for the branch and
            // a supplier link to this supplier. The limit and order pick the earliest import row
            // by id_imp_prod. Column 14 counts the active rentability targets for that branch.
            await using var productCommand = new NpgsqlCommand(
                """
                select
                    pr.cod_produto::text,
                    coalesce(pr.desc_produto, ''),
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
                    (
                        select count(*)
                        from est_rentabilidade rent
                        join est_produto dest on dest.id_produto = rent.id_pro
                        where rent.cod_filial = ip.cod_filial
                          and rent.id_produto = pr.id_produto
                          and coalesce(dest.sit, 'A') = 'A'
                          and coalesce(dest.inativo, 'N') not in ('S', '1', 'T')
                          and dest.data_ex is null
                    ) as rentability_targets
                from import_produto ip
                join est_produto pr on pr.id_produto = ip.id_produto
                join est_produto_preco pp on pp.id_produto = ip.id_produto
                                        and pp.cod_filial = ip.cod_filial
                join est_fornecedor ef on ef.cod_filial = ip.cod_filial
                                      and ef.id_pessoa = ip.id_pessoa
                                      and ef.id_produto = ip.id_produto
                left join cad_motivo motivo on motivo.id_motivo = pr.id_motivo
                where ip.cod_filial::text = @branch_id
                  and ip.id_pessoa = @supplier_id
                  and ip.codfornecedor = @supplier_code
                  and coalesce(ip.sit, 'A') = 'A'
                  and coalesce(pr.sit, 'A') = 'A'
                  and coalesce(pr.inativo, 'N') not in ('S', '1', 'T')
                  and pr.data_ex is null
                order by ip.id_imp_prod
                limit 1;
                """,
                gestoresConnection);
            // The branch is compared as text because the query casts cod_filial to text.
            productCommand.Parameters.Add("branch_id", NpgsqlTypes.NpgsqlDbType.Varchar).Value = branchId;
            productCommand.Parameters.Add("supplier_id", NpgsqlTypes.NpgsqlDbType.Bigint).Value = supplierId;
            productCommand.Parameters.Add("supplier_code", NpgsqlTypes.NpgsqlDbType.Varchar).Value = supplierCode;

            await using var productReader = await productCommand.ExecuteReaderAsync(cancellationToken);
            // A supplier code with no active match is skipped without a message, so unregistered
            // items do not block here.
            if (!await productReader.ReadAsync(cancellationToken))
            {
                continue;
            }

            // NUM_ITEM is read as an integer if possible; otherwise its raw string is used. For
            // example, 3 gives the label "Item 3", and a missing value gives just "Item".
            var productNumber = item.GetIntOrNull("NUM_ITEM")?.ToString(CultureInfo.InvariantCulture)
                ?? item.GetStringOrDefault("NUM_ITEM", "");
            var label = string.IsNullOrWhiteSpace(productNumber) ? "Item" : $"Item {productNumber}";

            // Columns 3 to 6 are passed in: grade, serial, lote and combustivel.
            var unsupportedFlowFlags = UnsupportedProductSpecialFlowFlags(
                productReader.GetString(3),
                productReader.GetString(4),
                productReader.GetString(5),
                productReader.GetString(6));
            // A product needing a special flow gets one message and skips the rentability and
            // quebra/perda checks.
            if (unsupportedFlowFlags.Length > 0)
            {
                // Estes produtos podem ser cadastrados no Gestores, mas o lancamento automatico da MixFiscal ainda nao possui o fluxo especial aprovado.
                messages.Add($"{label}: produto {productReader.GetString(0)} - {productReader.GetString(1)} exige fluxo especial ({string.Join(", ", unsupportedFlowFlags)}) ainda nao liberado para lancamento direto. Lance esta nota manualmente no Gestores ou aguarde a homologacao deste fluxo especial.");
                continue;
            }

            var productCode = $"{productReader.GetString(0)} - {productReader.GetString(1)}";

            // Columns 2 and 8 are coalesced in SQL to 'N' and 'P', so a null in the database
            // counts as no rentability and as the percentage type.
            var rentabilityRequired = IsYes(productReader.GetString(2));
            if (rentabilityRequired)
            {
                // Produto configurado com rentabilidade nao deve ser lancado sem grade de rentabilidade.
                var rentabilityType = productReader.GetString(8);
                if (!rentabilityType.Equals("P", StringComparison.OrdinalIgnoreCase))
                {
                    messages.Add($"{label}: produto {productCode} usa rentabilidade do tipo {rentabilityType}. O lancamento automatico suporta apenas rentabilidade percentual.");
                }

                // count(*) returns bigint, so it is read with GetInt64. A value of zero means no
                // active est_rentabilidade row was found for the branch.
                if (productReader.GetInt64(14) == 0)
                {
                    messages.Add($"{label}: produto {productCode} usa rentabilidade, mas nao possui grade ativa em est_rentabilidade.");
                }
            }

            var usesQuebraPerda = IsYes(productReader.GetString(7));
            if (usesQuebraPerda)
            {
                // O backend confirma percentual, motivo, setor e, quando houver adicao ao estoque, local do motivo.
                if (productReader.GetDecimal(9) <= 0)
                {
                    // Column 9 is coalesced to 0, so a null loss percentage is also reported as
                    // zeroed.
                    messages.Add($"{label}: produto {productCode} possui quebra/perda, mas o percentual de perda esta zerado.");
                }

                // Either a missing motivo (column 11) or a missing setor (column 12) triggers the
                // same message.
                if (productReader.IsDBNull(11) || productReader.IsDBNull(12))
                {
                    messages.Add($"{label}: produto {productCode} possui quebra/perda, mas nao possui motivo e setor configurados.");
                }

                // Column 13 comes from a left join on cad_motivo, so it is null when there is no
                // motivo or when the motivo has no stock location.
                if (IsYes(productReader.GetString(10)) && productReader.IsDBNull(13))
                {
                    messages.Add($"{label}: produto {productCode} adiciona perda ao estoque, mas o motivo nao possui local de estoque.");
                }
            }
        }

        // An empty list means no blocking problems were found for any matched item.
        return messages;
    }

    /// <summary>
    /// The two alias members share numeric values with earlier members. ProductNotLinkedToSupplier
    /// equals MissingSupplierLink (4), and MultiplePurchaseProducts equals MultipleBarcodeProducts
    /// (5). MultipleSupplierLinks then continues at 6 and PriceMarkupOutOfRange at 7.
    /// </summary>
    private enum ProductValidationBlockerKind
    {
        NotFound,
        InactiveProduct,
        InactiveRentabilityProduct,
        InactiveSupplierLink,
        MissingSupplierLink,
        MultipleBarcodeProducts,
        ProductNotLinkedToSupplier = MissingSupplierLink,
        MultiplePurchaseProducts = MultipleBarcodeProducts,
        MultipleSupplierLinks,
        PriceMarkupOutOfRange
    }

    /// <summary>
    /// Holds the two outcomes, Sent and Failed.
    /// </summary>
    private enum FiscalEntryWrittenStatusNotificationResult
    {
        Sent,
        Failed
    }
}
