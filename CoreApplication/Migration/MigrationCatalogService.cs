/*
 * Reads the migration catalog and query set versions from One with the caller's bearer, and
 * submits Remote Engine jobs that each carry a One job ticket. A fetched query comes back with its
 * SQL checked by SqlSelectOnlyValidator and a checksum of its text. Submitting first fills in the
 * job id and idempotency key, then has One issue the ticket, then hands both to the Remote Engine.
 * SubmitRemoteJobAndWaitAsync builds on that submit and polls the Remote Engine until the status
 * is final or its timeout passes.
 */
using System.Security.Cryptography;
using System.Text;
using Core.Application.Abstractions;
using Core.Application.One;
using Core.Domain.Migration;
using Core.Domain.RemoteEngine;

namespace Core.Application.Migration;

/// <summary>
/// The migration catalog and query sets from One (with the caller's bearer), and the Remote Engine
/// jobs of the CORE: each job goes with a One job ticket issued to the caller.
/// </summary>
public sealed class MigrationCatalogService
{
    /// <summary>
    /// Matched after trimming and lowercasing, so " Completed " counts as final; pending, running
    /// or any other status keeps the wait polling.
    /// </summary>
    private static readonly string[] FinalStatuses = ["completed", "error", "failed", "cancelled"];

    private readonly IOneCoreClient _one;
    private readonly IRemoteEngineJobClient _remoteEngine;
    private readonly ICoreSettingsStore _settings;
    private readonly SqlSelectOnlyValidator _validator;

    public MigrationCatalogService(IOneCoreClient one, IRemoteEngineJobClient remoteEngine, ICoreSettingsStore settings, SqlSelectOnlyValidator validator)
    {
        _one = one;
        _remoteEngine = remoteEngine;
        _settings = settings;
        _validator = validator;
    }

    public async Task<MigrationCatalog> GetCatalogAsync(string bearerToken, MigrationCatalogFilter filter, CoreWriteUser user, CancellationToken cancellationToken)
    {
        var settings = await _settings.GetCoreAsync(cancellationToken);
        return await _one.GetMigrationCatalogAsync(settings.One, bearerToken, filter.Erp, cancellationToken);
    }

    /// <summary>The query set version with its SQL checked by SqlSelectOnlyValidator and its SHA-256 checksum.</summary>
    public async Task<MigrationQuery> GetQueryAsync(string bearerToken, string querySetId, int version, CancellationToken cancellationToken)
    {
        var settings = await _settings.GetCoreAsync(cancellationToken);
        var query = await _one.GetMigrationQueryAsync(settings.One, bearerToken, querySetId, version, cancellationToken);
        // The verdict does not block the return: an invalid query is still returned, with IsValid
        // false and the validator's messages.
        var validation = _validator.Validate(query.Sql);
        // The checksum is the lowercase hex of the SHA-256 of the SQL's UTF-8 bytes, always 64
        // characters; any change to the text, whitespace included, changes it.
        return query with
        {
            Checksum = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(query.Sql))),
            IsValid = validation.IsValid,
            Messages = validation.Messages
        };
    }

    public async Task<RemoteEngineJobResult> SubmitRemoteJobAsync(string bearerToken, RemoteEngineJobRequest request, CoreWriteUser user, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Capability))
        {
            throw new InvalidOperationException("Informe a capability do job do Remote Engine.");
        }

        // A blank job id gets a new GUID in "N" form (32 hex digits, no hyphens); a given one is
        // trimmed.
        var jobId = string.IsNullOrWhiteSpace(request.JobId) ? Guid.NewGuid().ToString("N") : request.JobId.Trim();
        // The record is copied with "with", so the caller's request keeps its own values. The
        // default key for user "42", capability "x" and job "j1" is "42:x:j1", so the same user,
        // capability and job id always give the same key.
        var job = request with
        {
            JobId = jobId,
            IdempotencyKey = string.IsNullOrWhiteSpace(request.IdempotencyKey) ? $"{user.OneUserId}:{request.Capability}:{jobId}" : request.IdempotencyKey
        };

        var settings = await _settings.GetCoreAsync(cancellationToken);
        // One issues the ticket for the completed job, id and key included, before anything
        // reaches the Remote Engine, which then receives ticket and job together.
        var ticket = await _one.IssueJobTicketAsync(settings.One, bearerToken, job, cancellationToken);
        return await _remoteEngine.SubmitJobAsync(settings.RemoteEngine, new RemoteEngineJobSubmission { Ticket = ticket.Ticket, Job = job }, cancellationToken);
    }

    /// <summary>Submits the job and reads it back until it is completed, error, failed or cancelled; after the timeout it comes back pending.</summary>
    public async Task<RemoteEngineJobResult> SubmitRemoteJobAndWaitAsync(
        string bearerToken,
        RemoteEngineJobRequest request,
        CoreWriteUser user,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Taken before the submit, so the time spent on the ticket and the submit counts against
        // the timeout.
        var deadline = DateTimeOffset.UtcNow + timeout;
        var result = await SubmitRemoteJobAsync(bearerToken, request, user, cancellationToken);
        // Prefers the id the Remote Engine reports, else the request's own.
        var jobId = string.IsNullOrWhiteSpace(result.JobId) ? request.JobId : result.JobId;
        var settings = await _settings.GetCoreAsync(cancellationToken);
        // A submit that already returns a final status skips the loop. Each pass waits 500 ms and
        // then reads the job again; the token can end the wait by throwing.
        while (!IsFinal(result.Status))
        {
            if (DateTimeOffset.UtcNow >= deadline)
            {
                // The last result comes back with its status replaced by "pending" and the last
                // real status in the message. A 30 s timeout reads "30 s", with seconds rounded to
                // no decimals.
                return result with
                {
                    JobId = jobId,
                    Status = "pending",
                    Message = $"Job CORE pending: o job {jobId} nao terminou em {timeout.TotalSeconds:0} s (ultimo status: {result.Status})."
                };
            }

            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
            result = await _remoteEngine.GetJobAsync(settings.RemoteEngine, jobId, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// A null status gives null, which is not in the list, so it counts as not final.
    /// </summary>
    private static bool IsFinal(string? status)
        => FinalStatuses.Contains(status?.Trim().ToLowerInvariant());
}
