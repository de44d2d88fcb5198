/*
 * Holds the outcome of sending one 0200 catalog batch, and turns a failed outcome into a failure:
 * first a log step, then the request record is marked failed with the totals and responses so far,
 * then an exception stops the caller.
 */
using System.Net;
using System.Text.Json;
using MivaNia.Api.Models;
 
namespace MivaNia.Api.Services;
 
public sealed partial class Sped0200SendRequestService : ISped0200SendRequestService
{
    private sealed record CatalogBatchSendResult(
        int BatchNumber,
        int Offset,
        string? PayloadFile,
        IReadOnlyList<Dictionary<string, object>> Items,
        bool ReplaceExisting,
        bool Success,
        HttpStatusCode StatusCode,
        string Body,
        int Attempts);

    private async Task ThrowCatalogBatchFailureAsync(
        CatalogBatchSendResult result,
        BranchIntegrationSettingsDto branch,
        IntegrationSettingsDto settings,
        long requestId,
        int totalBranches,
        int totalSent,
        int totalSkipped,
        IReadOnlyList<object> responses,
        CancellationToken cancellationToken)
    {
        var statusCode = (int)result.StatusCode;
        // A status of 0, the enum's default, is worded as a local sending failure, not an HTTP
        // refusal.
        var message = statusCode == 0
            ? $"Falha local ao enviar o lote {result.BatchNumber} do 0200 da filial {branch.BranchName}."
            : $"MixFiscal recusou o lote {result.BatchNumber} do 0200 da filial {branch.BranchName}: HTTP {statusCode}.";
        // Only the log detail carries the response body.
        await LogStepAsync(settings, "failed", "MixFiscal recusou o lote 0200", $"{message} {result.Body}", branch, cancellationToken);
        await UpdateRequestAsync(settings.Gestores, requestId, "failed", message, totalBranches, totalSent, totalSkipped, JsonSerializer.Serialize(responses, JsonOptions), cancellationToken);
        // Thrown last, so the log and status update finish first.
        throw new InvalidOperationException(message);
    }
}
