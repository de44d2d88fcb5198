/*
 * Links a supplier's product code, found in a stored fiscal entry document, to an active internal
 * product for the document's branch, then revalidates the document. The code is checked against
 * the document's "Itens" array, and the supplier is resolved from the digits of the issuer's
 * CNPJ_CPF. All of these checks run before any connection is opened. Both link writes share one
 * transaction, and the revalidation runs only after that transaction commits.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    #region Fiscal Entry Consistency Mirror

    public async Task<FiscalEntryProductLinkResultDto> LinkSupplierProductAsync(IntegrationSettingsDto settings, long documentId, FiscalEntryProductLinkRequestDto request, CancellationToken cancellationToken)
    {
        // Trimming before the blank check makes a whitespace-only code fail just like an empty
        // one.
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
        // If "Itens" is missing or is not an array, no item is found and the request is rejected
        // below.
        if (item.ValueKind == JsonValueKind.Array)
        {
            foreach (var candidate in item.EnumerateArray())
            {
                // The comparison ignores case, and the first matching item wins. An item without
                // COD_ITEM compares as "", so it can never match the non-blank code.
                if (string.Equals(candidate.GetStringOrDefault("COD_ITEM", ""), supplierCode, StringComparison.OrdinalIgnoreCase))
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

        // The branch is kept as a string for the product read but parsed to int for the link
        // writes.
        if (!int.TryParse(document.BranchId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var branchId))
        {
            throw new InvalidOperationException("Filial da nota fiscal nao e numerica.");
        }

        var emitente = raw.GetPropertyOrDefault("Emitente");
        var supplierCnpj = OnlyDigits(emitente.GetStringOrDefault("CNPJ_CPF", ""));
        // If the CNPJ_CPF has no digits, the lookup is skipped and the request fails as supplier
        // not found.
        var supplierIdValue = string.IsNullOrWhiteSpace(supplierCnpj) ? (long?)null : await ResolveSupplierIdAsync(settings.Gestores, supplierCnpj, cancellationToken);
        var supplierId = supplierIdValue;
        if (!supplierId.HasValue)
        {
            throw new InvalidOperationException("Fornecedor do emitente nao encontrado no Gestores.");
        }

        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings.Gestores));
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // If this throws, the uncommitted transaction is disposed without a commit, so neither
        // link write below is kept.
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

        await transaction.CommitAsync(cancellationToken);
        // Revalidation happens after the commit so that it sees the new link.
        var refreshed = await ValidateDocumentAsync(settings, documentId, cancellationToken);
        var message = $"Produto do fornecedor {supplierCode} vinculado ao produto {product.ProductCode} - {product.Description}. A nota foi revalidada.";
        return new FiscalEntryProductLinkResultDto(documentId, supplierCode, request.ProductId, message, refreshed);
    }

    #endregion Fiscal Entry Consistency Mirror

    /// <summary>
    /// Carries only a message; it adds no state of its own.
    /// </summary>
    private sealed class FiscalEntryStatusUnavailableException : Exception
    {
        public FiscalEntryStatusUnavailableException(string message)
            : base(message)
        {
        }
    }
}
