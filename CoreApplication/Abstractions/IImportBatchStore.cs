/*
 * Contract for storing import batches. SaveAsync turns a create request into a stored record. The
 * lookups and both updates return a nullable record, which ImportBatchService treats as a missing
 * batch.
 */
using Core.Domain.Imports;

namespace Core.Application.Abstractions;

public interface IImportBatchStore
{
    Task<ImportBatchRecord> SaveAsync(ImportBatchCreateRequest request, CancellationToken cancellationToken);

    Task<IReadOnlyList<ImportBatchSummary>> ListAsync(CancellationToken cancellationToken);

    Task<ImportBatchRecord?> GetAsync(string batchId, CancellationToken cancellationToken);

    Task<ImportBatchRecord?> GetByMigrationJobIdAsync(string migrationJobId, CancellationToken cancellationToken);

    Task<ImportBatchRecord?> UpdateStatusAsync(string batchId, string status, CancellationToken cancellationToken);

    Task<ImportBatchRecord?> UpdateCommitAsync(string batchId, ImportBatchCommitAudit audit, CancellationToken cancellationToken);
}
