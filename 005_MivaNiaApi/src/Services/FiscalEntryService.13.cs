using System.Globalization;
using System.Text.Json;
using Dapper;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    #region Fiscal Entry Consistency Mirror

    /// <summary>
    /// Links a supplier item code on the stored invoice to an internal product for the invoice's
    /// branch, then revalidates the invoice. Every precondition failure throws
    /// InvalidOperationException.
    /// </summary>
    public async Task<FiscalEntryProductLinkResultDto> LinkProductAsync(FiscalEntryProductLinkRequestDto request, IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken)
    {
        // The trimmed code is what gets matched and stored, so " ABC " and "ABC" link the same
        // way.
        var supplierCode = request.SupplierCode.Trim();
        if (string.IsNullOrWhiteSpace(supplierCode))
        {
            throw new InvalidOperationException("Informe o codigo do produto do fornecedor.");
        }

        var fraction = NormalizeSupplierFraction(request.Fraction);
        var fractionType = NormalizeSupplierFractionType(request.FractionType);
        var start = await ReadStoredDocumentAsync(settings.Gestores, documentId, cancellationToken);
        var document = start;
        var raw = document.RawJson;
        var item = raw.GetPropertyOrDefault("Itens");
        var matchedItem = default(JsonElement);
        var itemFound = false;
        if (item.ValueKind == JsonValueKind.Array)
        {
            foreach (var candidate in item.EnumerateArray())
            {
                // Matching ignores case and takes the first item with this code. The purchase
                // context for the link comes only from that item.
                if (string.Equals(candidate.GetStringOrDefault("COD_ITEM"), supplierCode, StringComparison.OrdinalIgnoreCase))
                {
                    matchedItem = candidate;
                    itemFound = true;
                    break;
                }
            }
        }

        if (!itemFound)
        {
            throw new InvalidOperationException("O produto informado nao pertence a esta nota fiscal.");
        }

        // The link tables take a numeric branch, while the product lookup below uses the branch
        // string as stored.
        if (!int.TryParse(document.BranchId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var branchId))
        {
            throw new InvalidOperationException("Filial da nota fiscal nao e numerica.");
        }

        var emitente = raw.GetPropertyOrDefault("Emitente");
        var supplierCnpj = OnlyDigits(emitente.GetStringOrDefault("CNPJ_CPF"));
        // A missing or digit-free CNPJ skips the lookup and fails the same way as an unknown
        // supplier.
        var supplierIdValue = string.IsNullOrWhiteSpace(supplierCnpj) ? (long?)null : await ResolveSupplierIdAsync(settings.Gestores, supplierCnpj, cancellationToken);
        var supplierId = supplierIdValue;
        if (!supplierId.HasValue)
        {
            throw new InvalidOperationException("Fornecedor do emitente nao encontrado no Gestores.");
        }

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings.Gestores));
        await connection.OpenAsync(cancellationToken);
        // Both link writes share this transaction. Any throw before the commit, including the
        // missing-product check, disposes it uncommitted, so nothing is saved.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        var product = await ReadActiveProductForLinkAsync(connection, transaction, document.BranchId, request.ProductId, cancellationToken);
        if (product is null)
        {
            throw new InvalidOperationException("Produto selecionado nao esta ativo ou nao possui preco para esta filial.");
        }

        await UpsertImportProductLinkAsync(connection, transaction, branchId, supplierId.Value, supplierCode, request.ProductId, fraction, fractionType, cancellationToken);
        await EnsureSupplierProductLinkAsync(
            connection,
            transaction,
            branchId,
            supplierId.Value,
            request.ProductId,
            BuildSupplierProductPurchaseContext(raw, matchedItem),
            cancellationToken);

        // Committing before revalidation lets the validation pass see the saved link. A later
        // validation failure does not undo the link.
        await transaction.CommitAsync(cancellationToken);
        var refreshed = await ValidateDocumentAsync(settings, documentId, cancellationToken);
        var message = $"Produto do fornecedor {supplierCode} vinculado ao produto {product.ProductCode} - {product.Description}. A nota foi revalidada.";
        return new FiscalEntryProductLinkResultDto(documentId, supplierCode, request.ProductId, message, refreshed);
    }

    /// <summary>
    /// Returns one blocker per matching product row for each item code on the invoice.
    /// </summary>
    private static async Task<IReadOnlyList<ProductCostSafetyBlocker>> FindImportProductCostBlockersAsync(string branchId, GestoresConnectionSettingsDto settings, IReadOnlyList<JsonElement> items, long supplierId, CancellationToken cancellationToken)
    {
        // An empty item list returns without opening a connection.
        if (items.Count == 0)
        {
            return [];
        }

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings));
        await connection.OpenAsync(cancellationToken);
        var blockers = new List<ProductCostSafetyBlocker>();
        foreach (var item in items)
        {
            // Each item runs its own query, so cancellation is checked between items.
            cancellationToken.ThrowIfCancellationRequested();
            var supplierCode = item.GetStringOrDefault("COD_ITEM");
            // Items with no supplier code produce no blocker.
            if (string.IsNullOrWhiteSpace(supplierCode))
            {
                continue;
            }

            const string sql = """
SELECT pr."Produto"
FROM "ProdutoRede" pr
WHERE pr."Ativo" = true
  AND pr."CodigoImportacao" = @Codigo
  AND pr."Filial" = @Prefixo
  AND pr."Fornecedor" IN (@Fornecedor, @CodigoEmpresa)
  AND pr."QuantidadeFracaoFornecedor" IS NOT NULL
  AND pr."QuantidadeFracaoFornecedor" > 0
ORDER BY pr."Produto"
""";

            await using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("Prefixo", branchId);
            command.Parameters.AddWithValue("CodigoEmpresa", branchId);
            command.Parameters.AddWithValue("Fornecedor", supplierId);
            command.Parameters.AddWithValue("Codigo", supplierCode.Trim());
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var productId = reader.GetInt64(0);
                blockers.Add(new ProductCostSafetyBlocker(
                    "NOTA-FISCAL-ZERO",
                    "Fator ZERO antigo",
                    productId,
                    supplierId,
                    supplierCode.Trim(),
                    0m,
                    0m,
                    0m,
                    $"Produto {productId} possui fator ZERO no codigo {supplierCode.Trim()} do fornecedor {supplierId}.",
                    string.Empty));
            }
        }

        return blockers;
    }


    #endregion Fiscal Entry Consistency Mirror

    private sealed class FiscalEntryStatusUnavailableException : Exception
    {
        public FiscalEntryStatusUnavailableException(string message)
            : base(message)
        {
        }
    }
}
