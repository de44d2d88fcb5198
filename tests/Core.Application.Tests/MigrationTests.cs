/*
 * Exercises the migration catalog end to end through MigrationFixture: listing and filtering
 * legacy ERPs, query-set validation, the SQL validator on its own, remote jobs with and without
 * waiting, and a preview job whose callback becomes exactly one import batch. Every test in the
 * class shares one fixture instance, so the engine process, listener, Store and Callbacks persist
 * across tests.
 */
using System.Text.Json;
using Core.Application.Migration;
using Core.Domain.Csv;
using Core.Domain.Migration;
using Core.Domain.RemoteEngine;

namespace Core.Application.Tests;

/// <summary>
/// xUnit builds MigrationFixture once for the class and passes it to every test instance.
/// </summary>
public sealed class MigrationTests(MigrationFixture core) : IClassFixture<MigrationFixture>
{
    [Fact]
    public async Task Catalog_is_listed_for_a_staff_user_and_narrowed_by_erp()
    {
        var (token, user) = await core.StaffAsync();

        var all = await core.Catalog.GetCatalogAsync(token, new MigrationCatalogFilter(), user, default);
        var varejo = await core.Catalog.GetCatalogAsync(token, new MigrationCatalogFilter { Erp = "varejo plus" }, user, default);

        Assert.True(user.IsStaff);
        // The expected array fixes both the count and the order of the ERPs returned without a
        // filter.
        Assert.Equal(["erp-varejo-plus", "erp-comercio-net"], all.LegacyErps.Select(erp => erp.Id));
        Assert.Equal("firebird", varejo.LegacyErps.Single().Versions.Single().DatabaseType);
        Assert.Equal([1, 2], varejo.QuerySets.Single().Versions.Select(version => version.Version));
    }

    [Fact]
    public async Task Query_set_version_is_valid_or_refused_by_its_SQL()
    {
        var (token, user) = await core.StaffAsync();

        var valid = await core.Catalog.GetQueryAsync(token, "qs-varejo-plus-7-produtos", 1, default);
        var refused = await core.Catalog.GetQueryAsync(token, "qs-varejo-plus-7-produtos", 2, default);
        // Version 2 fails validation, so submission is refused before any job exists and JobId
        // stays null.
        var job = await core.PreviewJobs.SubmitPreviewJobAsync(token, new DatabaseImportPreviewJobRequest { QuerySetId = "qs-varejo-plus-7-produtos", QueryVersion = 2 }, user, default);

        Assert.True(valid.IsValid);
        // Checksum length 64 checks the size of the checksum string, not its value.
        Assert.Equal(("Varejo Plus", "7.x", 64), (valid.LegacyErpName, valid.LegacyErpVersionLabel, valid.Checksum.Length));
        Assert.False(refused.IsValid);
        Assert.Contains("Apenas uma instrucao SQL e permitida.", refused.Messages);
        Assert.False(job.Submitted);
        Assert.Null(job.JobId);
    }

    /// <summary>
    /// Refused: a second statement after a semicolon, a write, line and block comments even when
    /// they hide the semicolon, and SELECT INTO. Accepted: a CTE with one trailing semicolon, and
    /// semicolons or comment markers inside a quoted literal next to a column whose name starts
    /// with "update".
    /// </summary>
    [Theory]
    [InlineData("select 1; drop table x", false)]
    [InlineData("update produto set preco = 0", false)]
    [InlineData("select * from produto -- ; delete from produto", false)]
    [InlineData("select /* x */ 1", false)]
    [InlineData("select codigo into copia from produto", false)]
    [InlineData("with t as (select 1 as a) select a from t;", true)]
    [InlineData("select 'a;b -- /*' as texto, updated_at from produto", true)]
    public void Only_a_single_select_passes(string sql, bool valid)
        => Assert.Equal(valid, new SqlSelectOnlyValidator().Validate(sql).IsValid);

    [Fact]
    public async Task Remote_job_is_submitted_and_read_back_completed_or_pending_after_the_timeout()
    {
        var (token, user) = await core.StaffAsync();
        // A local function, so each call builds a new request for the two submissions.
        RemoteEngineJobRequest Job() => new()
        {
            Capability = "core.gestores.branches.list",
            Mode = "lookup",
            Payload = JsonSerializer.SerializeToElement(new { endpoint = "/api/local/gestores/branches", request = new { branch = 1 } })
        };

        // Ten seconds leaves time for completion; TimeSpan.Zero returns without waiting, so the
        // second job is still pending.
        var completed = await core.Catalog.SubmitRemoteJobAndWaitAsync(token, Job(), user, TimeSpan.FromSeconds(10), default);
        var pending = await core.Catalog.SubmitRemoteJobAndWaitAsync(token, Job(), user, TimeSpan.Zero, default);

        Assert.Equal("completed", completed.Status);
        // The result is MigrationFixture's echo answer: "received" holds the payload's request
        // object and "remoteJob" holds the X-Core-Remote-Job header.
        Assert.Equal(1, completed.Result!.Value.GetProperty("received").GetProperty("branch").GetInt32());
        Assert.Equal("true", completed.Result!.Value.GetProperty("remoteJob").GetString());
        Assert.Equal("pending", pending.Status);
        Assert.StartsWith("Job CORE pending", pending.Message);
    }

    [Fact]
    public async Task Preview_job_result_is_saved_once_as_an_import_batch()
    {
        var (token, user) = await core.StaffAsync();

        var job = await core.PreviewJobs.SubmitPreviewJobAsync(token, new DatabaseImportPreviewJobRequest { QuerySetId = "qs-varejo-plus-7-produtos", QueryVersion = 1 }, user, default);
        Assert.True(job.Submitted);
        var jobId = job.JobId!;
        // The batch appears only after the engine posts its callback, so this polls Store up to
        // 100 times, 100 ms apart.
        for (var i = 0; i < 100 && await core.Store.GetByMigrationJobIdAsync(jobId, default) is null; i++)
        {
            await Task.Delay(100);
        }

        var batch = await core.Store.GetByMigrationJobIdAsync(jobId, default);
        Assert.NotNull(batch);
        Assert.Equal(("products", "database", 2, "12345678000195"), (batch.Kind, batch.Source, batch.TotalRows, batch.Cnpj));
        Assert.Equal((job.Query!.Checksum, 1, "u-staff"), (batch.QueryChecksum, batch.QueryVersion, batch.OneUserId));
        var rows = batch.Preview.Deserialize<CsvImportPreview<CsvProductRow>>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!.Rows;
        Assert.Equal(["7891000100103", "7894900011517"], rows.Select(row => row.Data!.Barcode));

        // The ticket and body the engine sent are replayed: the same job is accepted again as a
        // duplicate with the same batch id and no second batch, while the same ticket with another
        // job id is refused.
        var (ticket, request) = core.Callbacks[jobId];
        var repeat = await core.PreviewResults.AcceptPreviewResultAsync(ticket, jobId, request, default);
        var otherJob = await core.PreviewResults.AcceptPreviewResultAsync(ticket, "outro-job", request, default);

        Assert.Equal((true, true, batch.BatchId), (repeat.Accepted, repeat.Duplicate, repeat.BatchId));
        Assert.Single(await core.Store.ListAsync(default), saved => saved.MigrationJobId == jobId);
        Assert.False(otherJob.Accepted);
    }
}
