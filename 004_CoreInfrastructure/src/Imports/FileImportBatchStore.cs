/*
 * Keeps import batch records in one JSON file, newest first, and serves them through create, list,
 * lookup and two update operations. Every public operation takes the static Gate semaphore, then
 * reads the whole file, and writers change the list in memory before rewriting the whole file.
 * Writes go to a temporary file that then replaces the real one, with a backup file kept, so the
 * main file is swapped whole rather than overwritten in place. Saving trims the list to the 200
 * newest records. Listing returns summaries without the heavier preview and parameter data.
 */
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Domain.Imports;

namespace Core.Infrastructure.Imports;

public sealed class FileImportBatchStore : IImportBatchStore
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read;
    /// indented output keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Static, so one gate is shared by every instance in the process, even instances pointing at
    /// different files; it does not coordinate separate processes.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly string _path;

    public FileImportBatchStore()
        : this(DefaultPath())
    {
    }

    public FileImportBatchStore(string path)
    {
        // A bare file name such as "batches.json" or a root path yields no directory here and is
        // rejected, so _path always has a parent folder that exists.
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("Informe um caminho completo para o arquivo de lotes.", nameof(path));
        }

        // Succeeds without change when the folder already exists.
        Directory.CreateDirectory(directory);
        _path = path;
    }

    public async Task<ImportBatchRecord> SaveAsync(ImportBatchCreateRequest request, CancellationToken cancellationToken)
    {
        // The whole read-modify-write cycle runs under the gate, so two saves cannot each read the
        // old list and have one overwrite the other's insert.
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var batches = await ReadAllUnsafeAsync(cancellationToken);
            var batch = new ImportBatchRecord
            {
                BatchId = Guid.NewGuid().ToString("N"),
                Kind = request.Kind,
                Source = request.Source,
                FileName = request.FileName,
                Status = "preview_ready",
                AccessMode = request.AccessMode,
                OneUserId = request.OneUserId,
                OneUserEmail = request.OneUserEmail,
                BusinessGroupId = request.BusinessGroupId,
                OriginBusinessGroupId = request.OriginBusinessGroupId,
                TargetBusinessGroupId = request.TargetBusinessGroupId,
                StaffCrossTenantAccess = request.StaffCrossTenantAccess,
                Cnpj = request.Cnpj,
                StoreId = request.StoreId,
                BranchId = request.BranchId,
                GestoresUserId = request.GestoresUserId,
                GestoresLogin = request.GestoresLogin,
                TotalRows = request.TotalRows,
                ValidRows = request.ValidRows,
                ErrorRows = request.ErrorRows,
                Preview = request.Preview.Clone(),
                MigrationJobId = request.MigrationJobId,
                LegacyErpId = request.LegacyErpId,
                LegacyErpVersionId = request.LegacyErpVersionId,
                LegacyErpName = request.LegacyErpName,
                LegacyErpVersionLabel = request.LegacyErpVersionLabel,
                QueryContractVersion = request.QueryContractVersion,
                QuerySetId = request.QuerySetId,
                QueryVersionId = request.QueryVersionId,
                QueryVersion = request.QueryVersion,
                QueryChecksum = request.QueryChecksum,
                QueryPublishedAt = request.QueryPublishedAt,
                DatabaseType = request.DatabaseType,
                ImportType = request.ImportType,
                Parameters = request.Parameters?.Clone(),
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow
            };

            // Inserting at index 0 keeps the list newest first, which is the order ListAsync
            // returns and the order FirstOrDefault searches.
            batches.Insert(0, batch);
            // Caps the file at 200 records: with 200 stored, the new one makes 201 and the oldest,
            // at the end, is dropped. Only saving trims; updates write the list back at its
            // current length.
            await WriteAllUnsafeAsync(batches.Take(200).ToList(), cancellationToken);
            return batch;
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<IReadOnlyList<ImportBatchSummary>> ListAsync(CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Summaries come out in file order, newest first.
            return (await ReadAllUnsafeAsync(cancellationToken)).Select(ToSummary).ToArray();
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<ImportBatchRecord?> GetAsync(string batchId, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var batches = await ReadAllUnsafeAsync(cancellationToken);
            // Matching ignores case, so "ABC" finds a batch stored as "abc"; a missing id returns
            // null.
            return batches.FirstOrDefault(batch => string.Equals(batch.BatchId, batchId, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<ImportBatchRecord?> GetByMigrationJobIdAsync(string migrationJobId, CancellationToken cancellationToken)
    {
        // Blank ids return null at once, without taking the gate or reading the file.
        if (string.IsNullOrWhiteSpace(migrationJobId))
        {
            return null;
        }

        await Gate.WaitAsync(cancellationToken);
        try
        {
            var batches = await ReadAllUnsafeAsync(cancellationToken);
            // If several batches share a job id, the newest one is returned because the list is
            // newest first.
            return batches.FirstOrDefault(batch =>
                string.Equals(batch.MigrationJobId, migrationJobId, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<ImportBatchRecord?> UpdateStatusAsync(string batchId, string status, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var batches = await ReadAllUnsafeAsync(cancellationToken);
            // Records keep their position when updated, so an update does not move a batch to the
            // front.
            var index = batches.FindIndex(batch =>
                string.Equals(batch.BatchId, batchId, StringComparison.OrdinalIgnoreCase));

            if (index < 0)
            {
                return null;
            }

            // The with expression builds a new record that changes only status and time; the entry
            // in the list is then replaced with it.
            var updated = batches[index] with
            {
                Status = status,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            batches[index] = updated;
            await WriteAllUnsafeAsync(batches, cancellationToken);
            return updated;
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<ImportBatchRecord?> UpdateCommitAsync(string batchId, ImportBatchCommitAudit audit, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var batches = await ReadAllUnsafeAsync(cancellationToken);
            var index = batches.FindIndex(batch =>
                string.Equals(batch.BatchId, batchId, StringComparison.OrdinalIgnoreCase));

            if (index < 0)
            {
                return null;
            }

            // An empty or blank BatchStatus falls back to the commit's own Status. UpdatedAt takes
            // the commit time from the audit rather than the current clock.
            var updated = batches[index] with
            {
                Status = string.IsNullOrWhiteSpace(audit.BatchStatus) ? audit.Status : audit.BatchStatus,
                UpdatedAt = audit.CommittedAt,
                LastCommitAt = audit.CommittedAt,
                LastCommitStatus = audit.Status,
                LastCommitMessage = audit.Message,
                LastCommitOneUserId = audit.OneUserId,
                LastCommitOneUserEmail = audit.OneUserEmail,
                LastCommitGestoresUserId = audit.GestoresUserId,
                LastCommitGestoresLogin = audit.GestoresLogin,
                LastCommitAuditUser = audit.AuditUser,
                LastCommitOperationalBranch = audit.OperationalBranch,
                LastCommitCadastroBranch = audit.CadastroBranch
            };
            batches[index] = updated;
            await WriteAllUnsafeAsync(batches, cancellationToken);
            return updated;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Does not take the gate itself; every caller in this class already holds it.
    /// </summary>
    private async Task<List<ImportBatchRecord>> ReadAllUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            // No file yet means no batches, so the first save starts from an empty list.
            return [];
        }

        await using var stream = File.OpenRead(_path);
        var batches = await JsonSerializer.DeserializeAsync<List<ImportBatchRecord>>(stream, JsonOptions, cancellationToken);
        // A file holding JSON null deserializes to null and is treated as empty.
        return batches ?? [];
    }

    /// <summary>
    /// Does not take the gate itself; every caller holds it for the whole read and write.
    /// </summary>
    private async Task WriteAllUnsafeAsync(List<ImportBatchRecord> batches, CancellationToken cancellationToken)
    {
        var tempPath = $"{_path}.tmp";
        // The block scope closes the temp stream before the replace or move below, which would
        // fail while the file is still open.
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, batches, JsonOptions, cancellationToken);
        }

        if (File.Exists(_path))
        {
            // Swaps the new content into place and keeps the previous file as .bak;
            // ignoreMetadataErrors lets the swap go ahead when file attributes cannot be carried
            // over.
            File.Replace(tempPath, _path, $"{_path}.bak", ignoreMetadataErrors: true);
        }
        else
        {
            // On the first write there is nothing to replace, so the temp file is simply renamed.
            File.Move(tempPath, _path);
        }
    }

    /// <summary>
    /// Leaves out Preview, Parameters, LegacyErpId and LegacyErpVersionId, which keeps list results
    /// smaller than full records.
    /// </summary>
    private static ImportBatchSummary ToSummary(ImportBatchRecord batch)
    {
        return new ImportBatchSummary
        {
            BatchId = batch.BatchId,
            Kind = batch.Kind,
            Source = batch.Source,
            FileName = batch.FileName,
            Status = batch.Status,
            AccessMode = batch.AccessMode,
            OneUserId = batch.OneUserId,
            OneUserEmail = batch.OneUserEmail,
            BusinessGroupId = batch.BusinessGroupId,
            OriginBusinessGroupId = batch.OriginBusinessGroupId,
            TargetBusinessGroupId = batch.TargetBusinessGroupId,
            StaffCrossTenantAccess = batch.StaffCrossTenantAccess,
            Cnpj = batch.Cnpj,
            StoreId = batch.StoreId,
            BranchId = batch.BranchId,
            GestoresUserId = batch.GestoresUserId,
            GestoresLogin = batch.GestoresLogin,
            TotalRows = batch.TotalRows,
            ValidRows = batch.ValidRows,
            ErrorRows = batch.ErrorRows,
            MigrationJobId = batch.MigrationJobId,
            LegacyErpName = batch.LegacyErpName,
            LegacyErpVersionLabel = batch.LegacyErpVersionLabel,
            QueryContractVersion = batch.QueryContractVersion,
            QuerySetId = batch.QuerySetId,
            QueryVersionId = batch.QueryVersionId,
            QueryVersion = batch.QueryVersion,
            QueryChecksum = batch.QueryChecksum,
            QueryPublishedAt = batch.QueryPublishedAt,
            DatabaseType = batch.DatabaseType,
            ImportType = batch.ImportType,
            CreatedAt = batch.CreatedAt,
            UpdatedAt = batch.UpdatedAt,
            LastCommitAt = batch.LastCommitAt,
            LastCommitStatus = batch.LastCommitStatus,
            LastCommitMessage = batch.LastCommitMessage,
            LastCommitOneUserId = batch.LastCommitOneUserId,
            LastCommitOneUserEmail = batch.LastCommitOneUserEmail,
            LastCommitGestoresUserId = batch.LastCommitGestoresUserId,
            LastCommitGestoresLogin = batch.LastCommitGestoresLogin,
            LastCommitAuditUser = batch.LastCommitAuditUser,
            LastCommitOperationalBranch = batch.LastCommitOperationalBranch,
            LastCommitCadastroBranch = batch.LastCommitCadastroBranch
        };
    }

    private static string DefaultPath()
    {
        // Resolves to the current user's application-data folder, so each user account gets its
        // own batch file.
        var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(root, "ExampleVendor", "Core", "import-batches.json");
    }
}
