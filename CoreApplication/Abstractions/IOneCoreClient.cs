using Core.Domain.Migration;
using Core.Domain.One;
using Core.Domain.RemoteEngine;
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

/// <summary>Talks to Garrobex One. Every One refusal or failure comes back as OneIntegrationException.</summary>
public interface IOneCoreClient
{
    Task<OneLoginResponse> LoginAsync(
        OneSettings settings,
        OneLoginRequest request,
        CancellationToken cancellationToken);

    Task<OneLoginResponse> VerifyTwoFactorAsync(
        OneSettings settings,
        string challengeId,
        OneTwoFactorVerifyRequest request,
        CancellationToken cancellationToken);

    /// <summary>The token's access in the product; businessGroupId selects one of the user's business groups.</summary>
    Task<OneAccessContext> GetAccessContextAsync(
        OneSettings settings,
        string bearerToken,
        int? businessGroupId,
        CancellationToken cancellationToken);

    /// <summary>A job ticket for one Remote Engine job, issued to the caller's token.</summary>
    Task<OneJobTicket> IssueJobTicketAsync(
        OneSettings settings,
        string bearerToken,
        RemoteEngineJobRequest job,
        CancellationToken cancellationToken);

    /// <summary>What a job ticket was issued for; refused (401) when One doesn't know it or it expired.</summary>
    Task<OneJobTicket> ValidateJobTicketAsync(
        OneSettings settings,
        string ticket,
        CancellationToken cancellationToken);

    // Migration catalog.

    /// <summary>The legacy ERPs and query sets One publishes; erp (id or name) narrows the list.</summary>
    Task<MigrationCatalog> GetMigrationCatalogAsync(
        OneSettings settings,
        string bearerToken,
        string? erp,
        CancellationToken cancellationToken);

    /// <summary>One version of a query set with its SQL, as One publishes it (not yet validated).</summary>
    Task<MigrationQuery> GetMigrationQueryAsync(
        OneSettings settings,
        string bearerToken,
        string querySetId,
        int version,
        CancellationToken cancellationToken);
}
