/*
 * Finds the valid product rows of a stored import batch that have no NCM, and builds the product
 * lookup for one chosen row. Both public methods go through ReadAsync, which loads the batch
 * record and parses its typed product rows with ImportBatchService.ReadProductRows. Each call
 * rereads the batch, and nothing is cached between calls. BuildLookupAsync only prepares the
 * context and the ProductLookupRequest; it does not run the lookup itself.
 */
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Application.Imports;
using Core.Domain.Csv;
using Core.Domain.Imports;
using Core.Domain.Products;

namespace Core.Application.Products;

/// <summary>The valid product rows of a batch that still lack fiscal data (NCM), and the fiscal lookup for one of them.</summary>
public sealed class ProductFiscalReviewService(IImportBatchStore store)
{
    public async Task<ProductFiscalReviewQueue> ListPendingAsync(string batchId, CancellationToken cancellationToken)
    {
        var (batch, rows) = await ReadAsync(batchId, cancellationToken);
        // Rows with errors or without parsed data are dropped. Only an empty Ncm counts as
        // missing, so a whitespace-only NCM stays out of the queue. For example, Ncm "" with Cest
        // "" gives ["ncm", "cest"], and Ncm "" with a non-empty Cest gives ["ncm"].
        var items = rows
            .Where(row => row.Valid && row.Data is not null && row.Data.Ncm.Length == 0)
            .Select(row => new ProductFiscalReviewItem
            {
                RowNumber = row.RowNumber,
                Barcode = row.Data!.Barcode,
                Description = row.Data.Description,
                MissingFields = row.Data.Cest.Length == 0 ? ["ncm", "cest"] : ["ncm"]
            })
            .ToArray();
        // Pending is simply the item count. BatchId comes from the stored record, not from the
        // argument.
        return new ProductFiscalReviewQueue { BatchId = batch.BatchId, Pending = items.Length, Items = items };
    }

    public async Task<ProductFiscalReviewLookupContext> BuildLookupAsync(
        string batchId,
        ProductFiscalReviewLookupRequest request,
        CancellationToken cancellationToken)
    {
        var (batch, rows) = await ReadAsync(batchId, cancellationToken);
        // The row is matched on its file line number and must have parsed data. Unlike the queue,
        // an invalid row or a row whose NCM is already filled is still accepted. If no row
        // matches, an InvalidOperationException is thrown.
        var row = rows.FirstOrDefault(candidate => candidate.RowNumber == request.RowNumber && candidate.Data is not null)
            ?? throw new InvalidOperationException($"Linha {request.RowNumber} nao encontrada no lote de importacao.");
        // A blank query falls back to the row's barcode, or to its description when the barcode is
        // empty. For example, Query " " with Barcode "" and Description "CAFE" gives "CAFE". A
        // non-blank query is trimmed.
        var query = string.IsNullOrWhiteSpace(request.Query)
            ? (row.Data!.Barcode.Length > 0 ? row.Data.Barcode : row.Data.Description)
            : request.Query.Trim();

        // A blank CnpjEmpresa falls back to the batch's Cnpj. A missing Branch falls back to the
        // batch's BranchId and then to 0, which ProductRegistrationService treats as the
        // configured branch.
        return new ProductFiscalReviewLookupContext
        {
            BatchId = batch.BatchId,
            RowNumber = row.RowNumber,
            Query = query,
            ImportedProduct = JsonSerializer.SerializeToElement(row.Data, ImportBatchService.JsonOptions),
            LookupRequest = new ProductLookupRequest(
                query,
                request.UfSaida,
                request.Saida,
                string.IsNullOrWhiteSpace(request.CnpjEmpresa) ? batch.Cnpj : request.CnpjEmpresa,
                request.Branch ?? batch.BranchId ?? 0)
        };
    }

    private async Task<(ImportBatchRecord, IReadOnlyList<CsvImportRow<CsvProductRow>>)> ReadAsync(string batchId, CancellationToken cancellationToken)
    {
        // A missing batch throws here, before any rows are parsed.
        var batch = await store.GetAsync(batchId, cancellationToken)
            ?? throw new InvalidOperationException("Lote de importacao nao encontrado.");
        return (batch, ImportBatchService.ReadProductRows(batch));
    }
}
