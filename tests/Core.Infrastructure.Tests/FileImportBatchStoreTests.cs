/*
 * Runs one FileImportBatchStore, backed by a JSON file in a fresh temporary directory, through a
 * whole batch lifecycle: two saves, a listing, a lookup by migration job, a status change, a
 * commit audit and a reload. Every call reads or writes the same file, so the later assertions
 * depend on the earlier writes.
 */
using System.Text.Json;
using Core.Domain.Imports;
using Core.Infrastructure.Imports;

namespace Core.Infrastructure.Tests;

public sealed class FileImportBatchStoreTests
{
    [Fact]
    public async Task Saves_lists_and_updates_batches()
    {
        var store = new FileImportBatchStore(Path.Combine(StandIn.TempDir(), "import-batches.json"));
        var ct = CancellationToken.None;
        var first = await store.SaveAsync(new ImportBatchCreateRequest
        {
            Kind = "products",
            FileName = "produtos.csv",
            TotalRows = 2,
            ValidRows = 1,
            ErrorRows = 1,
            Preview = JsonSerializer.SerializeToElement(new { rows = new[] { "7891000100103" } })
        }, ct);
        var second = await store.SaveAsync(new ImportBatchCreateRequest { Kind = "products", MigrationJobId = "job-7", Preview = first.Preview }, ct);

        // The request names no status, yet a saved batch comes back as preview_ready.
        Assert.Equal("preview_ready", first.Status);
        // The list puts the newest batch first: second was saved after first, so its id leads.
        Assert.Equal(new[] { second.BatchId, first.BatchId }, (await store.ListAsync(ct)).Select(batch => batch.BatchId));
        // The job was saved as "job-7" and is found as "JOB-7", so the lookup ignores case.
        Assert.Equal(second.BatchId, (await store.GetByMigrationJobIdAsync("JOB-7", ct))?.BatchId);

        // UpdateStatusAsync returns the updated batch, not just a flag.
        Assert.Equal("waiting_confirmation", (await store.UpdateStatusAsync(first.BatchId, "waiting_confirmation", ct))?.Status);
        await store.UpdateCommitAsync(first.BatchId, new ImportBatchCommitAudit
        {
            Status = "committed",
            CommittedAt = DateTimeOffset.UtcNow,
            AuditUser = "ana",
            OperationalBranch = 3,
            CadastroBranch = 1
        }, ct);

        var loaded = await store.GetAsync(first.BatchId, ct);
        // The commit audit sets both the batch status and the last-commit fields, and it keeps
        // cadastro branch 1 apart from operational branch 3.
        Assert.Equal(("committed", "committed", "ana", 1), (loaded!.Status, loaded.LastCommitStatus, loaded.LastCommitAuditUser, loaded.LastCommitCadastroBranch));
        // The preview JSON survives the round trip through the file.
        Assert.Equal("7891000100103", loaded.Preview.GetProperty("rows")[0].GetString());
        // An id that was never saved gives null rather than an exception.
        Assert.Null(await store.UpdateStatusAsync("nao-existe", "cancelled", ct));
    }
}
