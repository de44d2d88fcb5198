/*
 * Sends jobs to a remote engine over HTTP and looks up their state, building both URLs from the
 * configured base URL with trailing slashes removed. A submission posts the job as JSON and uses
 * the ticket as a bearer token. A lookup makes a GET request with the job id escaped into the
 * path. Any non-success status raises InvalidOperationException with the status code and at most
 * 700 characters of the response body. A body of JSON null becomes a placeholder result instead of
 * null.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Domain.RemoteEngine;
using Core.Domain.Settings;

namespace Core.Infrastructure.RemoteEngine;

public sealed class RemoteEngineJobClient : IRemoteEngineJobClient
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive matching. The same options are used
    /// to write the job and read the result, so both directions agree.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public RemoteEngineJobClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<RemoteEngineJobResult> SubmitJobAsync(
        RemoteEngineSettings settings,
        RemoteEngineJobSubmission submission,
        CancellationToken cancellationToken)
    {
        // Both checks run before any request is built, so missing configuration never reaches the
        // network. Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(settings.BaseUrl))
        {
            throw new InvalidOperationException("URL do Remote Engine nao configurada.");
        }

        if (string.IsNullOrWhiteSpace(submission.Ticket))
        {
            throw new InvalidOperationException("Job ticket do One nao informado para o Remote Engine.");
        }

        // TrimEnd removes every trailing slash, so a base ending in "/" or "//" gives the same
        // single-slash path as one with no slash.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri($"{settings.BaseUrl.TrimEnd('/')}/api/core/jobs"))
        {
            Content = JsonContent.Create(submission.Job, options: JsonOptions)
        };

        // The ticket may arrive with or without a "Bearer " prefix. NormalizeBearer strips it so
        // the header never reads "Bearer Bearer ...".
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", NormalizeBearer(submission.Ticket));

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, and only to put into the exception text.
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException($"Remote Engine recusou o job: HTTP {(int)response.StatusCode}. Retorno: {Shorten(text, 700)}");
        }

        // ReadFromJsonAsync returns null when the body is the JSON literal null. The fallback then
        // reports "submitted" under the id of the job that was sent.
        return await response.Content.ReadFromJsonAsync<RemoteEngineJobResult>(JsonOptions, cancellationToken)
            ?? new RemoteEngineJobResult
            {
                JobId = submission.Job.JobId,
                Status = "submitted",
                Message = "Job enviado ao Remote Engine."
            };
    }

    public async Task<RemoteEngineJobResult> GetJobAsync(
        RemoteEngineSettings settings,
        string jobId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(settings.BaseUrl))
        {
            throw new InvalidOperationException("URL do Remote Engine nao configurada.");
        }

        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new InvalidOperationException("JobId do Remote Engine nao informado.");
        }

        using var response = await _httpClient.GetAsync(
            new Uri($"{settings.BaseUrl.TrimEnd('/')}/api/core/jobs/{Uri.EscapeDataString(jobId)}"),
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException($"Remote Engine recusou consulta do job: HTTP {(int)response.StatusCode}. Retorno: {Shorten(text, 700)}");
        }

        // Unlike submission, an empty lookup reports "unknown", because there is no local state to
        // fall back on.
        return await response.Content.ReadFromJsonAsync<RemoteEngineJobResult>(JsonOptions, cancellationToken)
            ?? new RemoteEngineJobResult
            {
                JobId = jobId,
                Status = "unknown",
                Message = "Remote Engine retornou job vazio."
            };
    }

    /// <summary>
    /// For example, a 1000-character body becomes its first 700 characters plus "...", 703 in
    /// total. Bodies of 700 characters or fewer are returned unchanged.
    /// </summary>
    private static string Shorten(string value, int maxLength)
        => value.Length <= maxLength ? value : value[..maxLength] + "...";

    private static string NormalizeBearer(string bearerToken)
    {
        // The match ignores case, so "bearer abc " becomes "abc". Only one leading prefix is
        // removed. A token without the prefix is only trimmed.
        const string bearerPrefix = "Bearer ";
        return bearerToken.StartsWith(bearerPrefix, StringComparison.OrdinalIgnoreCase)
            ? bearerToken[bearerPrefix.Length..].Trim()
            : bearerToken.Trim();
    }
}
