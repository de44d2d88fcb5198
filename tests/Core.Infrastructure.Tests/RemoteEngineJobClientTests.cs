using System.Text.Json;
using Core.Domain.RemoteEngine;
using Core.Domain.Settings;
using Core.Infrastructure.RemoteEngine;

namespace Core.Infrastructure.Tests;

/// <summary>
/// No extra arguments, so the script receives only --port.
/// </summary>
public sealed class RemoteEngineStandIn() : StandIn("remote-engine/server.py");

public sealed class RemoteEngineJobClientTests(RemoteEngineStandIn standIn) : IClassFixture<RemoteEngineStandIn>
{
    private readonly RemoteEngineJobClient _client = new(new HttpClient());
    /// <summary>
    /// The base URL ends with a slash, so the client is exercised with a trailing slash on the
    /// address.
    /// </summary>
    private RemoteEngineSettings Settings => new() { BaseUrl = standIn.BaseUrl + "/" };

    [Fact]
    public async Task Submits_a_job_and_reads_it_back_by_id()
    {
        var job = new RemoteEngineJobRequest
        {
            JobId = Guid.NewGuid().ToString("N"),
            Capability = "core.gestores.branches.list",
            Mode = "lookup",
            Payload = JsonSerializer.SerializeToElement(new { endpoint = "/api/local/gestores/branches" })
        };

        var submitted = await _client.SubmitJobAsync(Settings, new RemoteEngineJobSubmission { Ticket = "Bearer ticket-1", Job = job }, CancellationToken.None);
        var read = await _client.GetJobAsync(Settings, job.JobId, CancellationToken.None);

        // Both the submit reply and the later read report the same id, still queued.
        Assert.Equal((job.JobId, "queued"), (submitted.JobId, submitted.Status));
        Assert.Equal((job.JobId, "queued"), (read.JobId, read.Status));
    }

    [Fact]
    public async Task Refuses_a_job_without_ticket_and_an_unknown_job()
    {
        // The submission has a job but no Ticket, and the client refuses it.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _client.SubmitJobAsync(Settings, new RemoteEngineJobSubmission { Job = new RemoteEngineJobRequest { JobId = "x" } }, CancellationToken.None));
        // An unknown id reaches the server, and its 404 status is carried into the exception
        // message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GetJobAsync(Settings, "nao-existe", CancellationToken.None));
        Assert.Contains("HTTP 404", error.Message);
    }
}
