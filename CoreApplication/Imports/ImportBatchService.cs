/*
 * CreateCsvPreviewAsync runs the CSV preview for the requested kind. It stores the preview as a
 * new batch, serialized to JSON with its counts and the actor's identity and scope. ListAsync,
 * GetAsync and both status changes all pass through CanAccess. ReadProductRows turns a stored
 * products preview back into typed rows for ImportBatchCommitService, using the same JsonOptions
 * that wrote it.
 */
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Application.Csv;
using Core.Application.One;
using Core.Domain.Csv;
using Core.Domain.Imports;

namespace Core.Application.Imports;

/// <summary>
/// Import batches made from CSV previews, seen only within the user's scope: the batch's author,
/// or a user of the batch's target business group (a common user also needs the batch CNPJ
/// among the CNPJs authorised in One).
/// </summary>
public sealed class ImportBatchService(IImportBatchStore store, CsvImportService csv)
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) are shared by Summarize and
    /// ReadProductRows so stored previews round-trip.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<ImportBatchRecord> CreateCsvPreviewAsync(
        Stream stream,
        string kind,
        string fileName,
        ImportBatchActor actor,
        CancellationToken cancellationToken)
    {
        // " Products " becomes products; an unknown kind throws before the stream is read.
        var normalizedKind = kind.Trim().ToLowerInvariant();
        (JsonElement Preview, int Total, int Valid, int Errors) preview = normalizedKind switch
        {
            "products" => Summarize(csv.PreviewProducts(stream)),
            "product-packages" => Summarize(csv.PreviewProductPackages(stream)),
            _ => throw new InvalidOperationException($"Tipo de importacao CSV nao suportado: {kind}.")
        };

        // Path.GetFileName keeps only the last segment of the client's name, so uploads/precos.csv
        // becomes precos.csv.
        return await store.SaveAsync(new ImportBatchCreateRequest
        {
            Kind = normalizedKind,
            Source = "csv",
            FileName = Path.GetFileName(fileName),
            AccessMode = actor.AccessMode,
            OneUserId = actor.OneUserId,
            OneUserEmail = actor.OneUserEmail,
            BusinessGroupId = actor.BusinessGroupId,
            OriginBusinessGroupId = actor.OriginBusinessGroupId,
            TargetBusinessGroupId = actor.TargetBusinessGroupId,
            StaffCrossTenantAccess = actor.StaffCrossTenantAccess,
            Cnpj = actor.Cnpj,
            StoreId = actor.StoreId,
            BranchId = actor.BranchId,
            GestoresUserId = actor.GestoresUserId,
            GestoresLogin = actor.GestoresLogin,
            TotalRows = preview.Total,
            ValidRows = preview.Valid,
            ErrorRows = preview.Errors,
            Preview = preview.Preview
        }, cancellationToken);
    }

    public async Task<IReadOnlyList<ImportBatchSummary>> ListAsync(CoreWriteUser user, CancellationToken cancellationToken)
    {
        var batches = await store.ListAsync(cancellationToken);
        // Filtering happens in memory after the store returns every batch.
        return batches.Where(batch => CanAccess(batch, user)).ToArray();
    }

    public async Task<ImportBatchRecord?> GetAsync(string batchId, CoreWriteUser user, CancellationToken cancellationToken)
    {
        var batch = await store.GetAsync(batchId, cancellationToken);
        // Out-of-scope batches read as null, just like missing ones.
        return batch is not null && CanAccess(batch, user) ? batch : null;
    }

    /// <summary>Throws InvalidOperationException when the batch does not exist and UnauthorizedAccessException when it is out of the user's scope.</summary>
    public async Task<ImportBatchRecord> EnsureCanAccessAsync(string batchId, CoreWriteUser user, CancellationToken cancellationToken)
    {
        var batch = await store.GetAsync(batchId, cancellationToken)
            ?? throw new InvalidOperationException("Lote de importacao nao encontrado.");
        return CanAccess(batch, user)
            ? batch
            : throw new UnauthorizedAccessException("Lote de importacao fora do escopo do usuario no One.");
    }

    public Task<ImportBatchRecord> MarkWaitingConfirmationAsync(string batchId, CoreWriteUser user, CancellationToken cancellationToken)
        => SetStatusAsync(batchId, "waiting_confirmation", user, cancellationToken);

    public Task<ImportBatchRecord> CancelAsync(string batchId, CoreWriteUser user, CancellationToken cancellationToken)
        => SetStatusAsync(batchId, "cancelled", user, cancellationToken);

    private async Task<ImportBatchRecord> SetStatusAsync(string batchId, string status, CoreWriteUser user, CancellationToken cancellationToken)
    {
        // Access is checked first, and no transition rule applies. Any visible batch can be moved
        // to either status, and a null from the store means the batch vanished meanwhile.
        await EnsureCanAccessAsync(batchId, user, cancellationToken);
        return await store.UpdateStatusAsync(batchId, status, cancellationToken)
            ?? throw new InvalidOperationException("Lote de importacao nao encontrado.");
    }

    /// <summary>The rows of a products batch as its preview stored them.</summary>
    internal static IReadOnlyList<CsvImportRow<CsvProductRow>> ReadProductRows(ImportBatchRecord batch)
    {
        // Kind is compared ignoring case. A preview that deserializes to null yields no rows.
        if (!string.Equals(batch.Kind, "products", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Lote de importacao do tipo {batch.Kind} nao tem produtos para gravar no Gestores.");
        }

        return batch.Preview.Deserialize<CsvImportPreview<CsvProductRow>>(JsonOptions)?.Rows ?? [];
    }

    private static (JsonElement, int, int, int) Summarize<T>(CsvImportPreview<T> preview)
        => (JsonSerializer.SerializeToElement(preview, JsonOptions), preview.TotalRows, preview.ValidRows, preview.ErrorRows);

    /// <summary>
    /// The batch author, matched by One user id ignoring case, always passes. Otherwise the user's
    /// group must equal the batch's target group, or its business group when no target was stored.
    /// Staff then pass, and a batch without a CNPJ passes. A common user needs the CNPJ among the
    /// authorised ones, compared as digits, so 12.345.678/0001-90 matches 12345678000190.
    /// </summary>
    private static bool CanAccess(ImportBatchSummary batch, CoreWriteUser user)
    {
        if (!string.IsNullOrWhiteSpace(user.OneUserId)
            && string.Equals(batch.OneUserId, user.OneUserId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (user.BusinessGroupId is null || (batch.TargetBusinessGroupId ?? batch.BusinessGroupId) != user.BusinessGroupId)
        {
            return false;
        }

        return user.IsStaff
            || string.IsNullOrWhiteSpace(batch.Cnpj)
            || user.AuthorizedCnpjs.Select(Digits).Contains(Digits(batch.Cnpj));
    }

    /// <summary>
    /// Null reads as no digits.
    /// </summary>
    private static string Digits(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());
}
