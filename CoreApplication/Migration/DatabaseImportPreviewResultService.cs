/*
 * Accepts the rows a Remote Engine preview job sends back and stores them once as an import batch.
 * The One job ticket in the call is validated first and must name this job id and the preview
 * capability. A status other than completed is answered without saving. A process-wide gate then
 * runs the lookup by migration job id and the save one caller at a time, so a repeated callback
 * gets the batch already saved, marked Duplicate. Tenant and identity come from the ticket where
 * One gives them and from the job's actor context otherwise.
 */
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Domain.Imports;
using Core.Domain.Migration;

namespace Core.Application.Migration;

/// <summary>
/// Takes the rows a store sends back for a preview job: the bearer must be the job's One ticket, and a
/// job already saved as an import batch is answered with that batch instead of a second one.
/// </summary>
public sealed class DatabaseImportPreviewResultService
{
    /// <summary>
    /// Static and single-entry, so every instance shares it and only one callback at a time runs
    /// the duplicate check and the save. Without it, two concurrent callbacks for one job could
    /// both find nothing and save two batches.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly IOneCoreClient _one;
    private readonly ICoreSettingsStore _settings;
    private readonly IImportBatchStore _store;

    public DatabaseImportPreviewResultService(IOneCoreClient one, ICoreSettingsStore settings, IImportBatchStore store)
    {
        _one = one;
        _settings = settings;
        _store = store;
    }

    public async Task<DatabaseImportPreviewResult> AcceptPreviewResultAsync(
        string jobTicket,
        string jobId,
        DatabaseImportPreviewJobCallbackRequest request,
        CancellationToken cancellationToken)
    {
        var settings = await _settings.GetCoreAsync(cancellationToken);
        var ticket = await _one.ValidateJobTicketAsync(settings.One, jobTicket, cancellationToken);
        if (!string.Equals(ticket.JobId, jobId, StringComparison.Ordinal)
            || !string.Equals(ticket.Capability, DatabaseImportPreviewJobService.Capability, StringComparison.Ordinal))
        {
            // Both comparisons are ordinal, so a ticket for "Job1" does not cover "job1"; nothing
            // is saved.
            return new DatabaseImportPreviewResult { Message = "Job ticket nao foi emitido para este job de preview." };
        }

        // "Completed" in any case goes on; "error" or "failed" returns the job's own message, or
        // one built from its status, without touching the store.
        if (!string.Equals(request.Status, "completed", StringComparison.OrdinalIgnoreCase))
        {
            return new DatabaseImportPreviewResult { Message = request.Message ?? $"Job {jobId} terminou com status {request.Status}." };
        }

        // Awaited before the try, so a wait cancelled by the token throws without releasing a gate
        // it never took.
        await Gate.WaitAsync(cancellationToken);
        try
        {
            if (await _store.GetByMigrationJobIdAsync(jobId, cancellationToken) is { } existing)
            {
                return new DatabaseImportPreviewResult { Accepted = true, Duplicate = true, BatchId = existing.BatchId, Message = "Resultado ja recebido para este job." };
            }

            var context = request.Context ?? new DatabaseImportPreviewJobContext();
            var (actor, query) = (context.Actor, context.Query);
            // Every row is stored as valid with no errors, numbered from 1: three rows give
            // rowNumber 1, 2, 3, totalRows = validRows = 3 and errorRows = 0.
            var preview = new
            {
                kind = query.ImportType,
                headers = request.Columns,
                totalRows = request.Rows.Count,
                validRows = request.Rows.Count,
                errorRows = 0,
                rows = request.Rows.Select((row, index) => new { rowNumber = index + 1, data = row, errors = Array.Empty<string>() })
            };
            // The ticket's OneUserId, BusinessGroupId, Cnpj and StoreId win over the actor's, and
            // the rest comes from actor and query. MigrationJobId = jobId is what the lookup above
            // finds on a later callback. The file name reads like "ErpX 2.1 - Produtos v3".
            var batch = await _store.SaveAsync(new ImportBatchCreateRequest
            {
                Kind = query.ImportType,
                Source = "database",
                FileName = $"{query.LegacyErpName} {query.LegacyErpVersionLabel} - {query.Name} v{query.Version}",
                AccessMode = actor.AccessMode,
                OneUserId = ticket.OneUserId,
                OneUserEmail = actor.OneUserEmail,
                BusinessGroupId = ticket.BusinessGroupId ?? actor.BusinessGroupId,
                OriginBusinessGroupId = actor.OriginBusinessGroupId,
                TargetBusinessGroupId = actor.TargetBusinessGroupId,
                StaffCrossTenantAccess = actor.StaffCrossTenantAccess,
                Cnpj = ticket.Cnpj ?? actor.Cnpj,
                StoreId = ticket.StoreId ?? actor.StoreId,
                BranchId = actor.BranchId,
                GestoresUserId = actor.GestoresUserId,
                GestoresLogin = actor.GestoresLogin,
                TotalRows = request.Rows.Count,
                ValidRows = request.Rows.Count,
                Preview = JsonSerializer.SerializeToElement(preview),
                MigrationJobId = jobId,
                LegacyErpId = query.LegacyErpId,
                LegacyErpVersionId = query.LegacyErpVersionId,
                LegacyErpName = query.LegacyErpName,
                LegacyErpVersionLabel = query.LegacyErpVersionLabel,
                QueryContractVersion = query.ContractVersion,
                QuerySetId = query.QuerySetId,
                QueryVersionId = query.QueryVersionId,
                QueryVersion = query.Version,
                QueryChecksum = query.Checksum,
                QueryPublishedAt = query.PublishedAt,
                DatabaseType = query.DatabaseType,
                ImportType = query.ImportType,
                Parameters = context.Parameters
            }, cancellationToken);
            return new DatabaseImportPreviewResult { Accepted = true, BatchId = batch.BatchId, Message = $"Preview salvo no lote {batch.BatchId}." };
        }
        finally
        {
            // In finally, so a failing or cancelled save still frees the gate for the next
            // callback.
            Gate.Release();
        }
    }
}
