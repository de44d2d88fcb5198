/*
 * SubmitPreviewJobAsync checks the request and fetches the query version through
 * MigrationCatalogService. It stops when the catalog marks the query invalid. Otherwise it
 * resolves target group, CNPJ and store from the request, with the user's values as fallback. It
 * packs an actor context with the SQL and parameters into the payload and submits the job through
 * the catalog. A fresh job id also names the callback path.
 */
using System.Text.Json;
using Core.Application.One;
using Core.Domain.Imports;
using Core.Domain.Migration;
using Core.Domain.RemoteEngine;

namespace Core.Application.Migration;

/// <summary>
/// Sends a query set version to the store as a Remote Engine connector job: the store runs the SQL on the
/// legacy ERP database and posts the rows to the callback path with the job's One ticket.
/// </summary>
public sealed class DatabaseImportPreviewJobService
{
    /// <summary>
    /// Sent as the job's capability and also part of the idempotency key.
    /// </summary>
    public const string Capability = "core.migration.database.preview";

    private readonly MigrationCatalogService _catalog;

    public DatabaseImportPreviewJobService(MigrationCatalogService catalog)
    {
        _catalog = catalog;
    }

    public async Task<DatabaseImportPreviewJobResult> SubmitPreviewJobAsync(
        string bearerToken,
        DatabaseImportPreviewJobRequest request,
        CoreWriteUser user,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.QuerySetId) || request.QueryVersion <= 0)
        {
            // No catalog call is made, and Submitted is not set.
            return new DatabaseImportPreviewJobResult { Messages = ["Informe o query set e a versao da consulta."] };
        }

        var query = await _catalog.GetQueryAsync(bearerToken, request.QuerySetId, request.QueryVersion, cancellationToken);
        if (!query.IsValid)
        {
            // The catalog's validation messages are returned and nothing is submitted.
            return new DatabaseImportPreviewJobResult { Messages = query.Messages, Query = query };
        }

        var jobId = Guid.NewGuid().ToString("N");
        var businessGroupId = request.TargetBusinessGroupId ?? user.BusinessGroupId;
        var cnpj = string.IsNullOrWhiteSpace(request.Cnpj) ? user.PrincipalCnpj : request.Cnpj.Trim();
        var storeId = request.StoreId ?? user.StoreId;
        // StaffCrossTenantAccess is true only for staff whose own and target groups are both known
        // and differ. A staff user of group 3 sending to group 7 gets true; sending to group 3, or
        // with no group, gets false.
        var context = new DatabaseImportPreviewJobContext
        {
            Actor = new ImportBatchActor
            {
                AccessMode = user.IsStaff ? "staff" : "common",
                OneUserId = user.OneUserId,
                OneUserEmail = user.Email,
                BusinessGroupId = businessGroupId,
                OriginBusinessGroupId = user.BusinessGroupId,
                TargetBusinessGroupId = businessGroupId,
                StaffCrossTenantAccess = user.IsStaff && businessGroupId is not null && user.BusinessGroupId is not null && businessGroupId != user.BusinessGroupId,
                Cnpj = cnpj,
                StoreId = storeId,
                BranchId = request.BranchId,
                GestoresUserId = user.GestoresUserId,
                GestoresLogin = user.GestoresLogin
            },
            Query = query,
            Parameters = request.Parameters
        };

        // The idempotency key ends in a UTC timestamp to the second, so an identical resubmission
        // within that second repeats the key. A null store id leaves its segment empty. Payload
        // names are camelCase through web serializer defaults.
        var result = await _catalog.SubmitRemoteJobAsync(
            bearerToken,
            new RemoteEngineJobRequest
            {
                JobId = jobId,
                IdempotencyKey = $"{user.OneUserId}:{Capability}:{query.QueryVersionId}:{storeId}:{DateTimeOffset.UtcNow:yyyyMMddHHmmss}",
                Capability = Capability,
                Mode = "preview",
                Cnpj = cnpj,
                StoreId = storeId,
                BranchId = request.BranchId,
                TargetBusinessGroupId = businessGroupId,
                Payload = JsonSerializer.SerializeToElement(new
                {
                    callbackPath = $"/api/migration/database/preview-jobs/{jobId}/result",
                    sql = query.Sql,
                    databaseType = query.DatabaseType,
                    parameters = request.Parameters,
                    context
                }, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            },
            user,
            cancellationToken);

        return new DatabaseImportPreviewJobResult
        {
            Submitted = true,
            JobId = jobId,
            Status = result.Status,
            Messages = string.IsNullOrWhiteSpace(result.Message) ? [] : [result.Message],
            Query = query
        };
    }
}
