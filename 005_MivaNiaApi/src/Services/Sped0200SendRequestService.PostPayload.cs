/*
 * Streams a JSON payload file to the replace or append endpoint and retries only on statuses that
 * IsTransientMixFiscalGatewayStatus accepts. It returns the success flag, status, body snippet and
 * number of attempts made. Exceptions from sending are not caught, so they propagate without a
 * retry.
 */
using System.Net;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed partial class Sped0200SendRequestService : ISped0200SendRequestService
{
    public async Task<(bool Success, HttpStatusCode StatusCode, string ResponseText, int Attempts)> PostPayloadAsync(
        Guid outboxId,
        Guid requestId,
        string tokenAlias,
        string token,
        string payloadFile,
        bool replaceExisting,
        CancellationToken cancellationToken)
    {
        // Makes up to four attempts. For example, transient statuses on attempts one to three each
        // wait TransientRetryDelay, and attempt four returns whatever status it gets.
        for (var attempt = 1; attempt <= 4; attempt++)
        {
            // The request and file stream are rebuilt on every attempt, because a sent request
            // message cannot be sent again.
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                replaceExisting ? MixFiscal0200ReplaceUri : MixFiscal0200AppendUri);
            request.Headers.TryAddWithoutValidation("X-API-Key", token.Trim());

            await using var fileStream = new FileStream(payloadFile, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
            request.Content = new StreamContent(fileStream, bufferSize: 128 * 1024);
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            HttpResponseMessage? response = null;
            try
            {
                response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                var responseText = await ReadResponseBodySnippetAsync(response.Content, cancellationToken);
                // Stops on success, on any non-transient status, or on the final attempt.
                if (response.IsSuccessStatusCode || !IsTransientMixFiscalGatewayStatus(response.StatusCode) || attempt == 4)
                    return (response.IsSuccessStatusCode, response.StatusCode, responseText, attempt);

                await Task.Delay(TransientRetryDelay(attempt), cancellationToken);
            }
            finally
            {
                response?.Dispose();
            }
        }

        return (false, HttpStatusCode.ServiceUnavailable, string.Empty, 4);
    }
}
