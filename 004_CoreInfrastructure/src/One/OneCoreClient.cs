/*
 * Calls the One HTTP API for login, two-factor verification, access context, job tickets and
 * migration catalogs and queries. Each public method is a thin wrapper over SendAsync. SendAsync
 * builds the URL from the settings' base URL, sends any body as JSON, adds a bearer token when
 * given and applies a per-call timeout. It turns non-success replies, timeouts, transport errors
 * and JSON errors into OneIntegrationException, carrying a status and a boolean. Cancellation by
 * the caller is not translated.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Application.One;
using Core.Domain.Migration;
using Core.Domain.One;
using Core.Domain.RemoteEngine;
using Core.Domain.Settings;

namespace Core.Infrastructure.One;

public sealed class OneCoreClient : IOneCoreClient
{
    /// <summary>
    /// Web defaults send camelCase names, so request.Email goes out as "email".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Full URLs are built on every call, so the injected client needs no base address.
    /// </summary>
    private readonly HttpClient _httpClient;

    public OneCoreClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// The settings' ProductCode is sent along with the credentials.
    /// </summary>
    public Task<OneLoginResponse> LoginAsync(OneSettings settings, OneLoginRequest request, CancellationToken cancellationToken)
        => SendAsync<OneLoginResponse>(
            settings,
            HttpMethod.Post,
            "/api/auth/login",
            null,
            new { request.Email, request.Password, settings.ProductCode },
            cancellationToken);

    /// <summary>
    /// The challenge id is escaped, so "a/b" becomes "a%2Fb" and stays one path segment.
    /// </summary>
    public Task<OneLoginResponse> VerifyTwoFactorAsync(OneSettings settings, string challengeId, OneTwoFactorVerifyRequest request, CancellationToken cancellationToken)
        => SendAsync<OneLoginResponse>(
            settings,
            HttpMethod.Post,
            $"/api/auth/2fa/challenges/{Uri.EscapeDataString(challengeId)}/verify",
            null,
            request,
            cancellationToken);

    /// <summary>
    /// The businessGroupId parameter is appended only when a value is given.
    /// </summary>
    public Task<OneAccessContext> GetAccessContextAsync(OneSettings settings, string bearerToken, int? businessGroupId, CancellationToken cancellationToken)
        => SendAsync<OneAccessContext>(
            settings,
            HttpMethod.Get,
            $"/api/auth/access-context?productCode={Uri.EscapeDataString(settings.ProductCode)}"
                + (businessGroupId is null ? string.Empty : $"&businessGroupId={businessGroupId}"),
            bearerToken,
            null,
            cancellationToken);

    /// <summary>
    /// The job's identifying fields and the ProductCode are sent in the body.
    /// </summary>
    public Task<OneJobTicket> IssueJobTicketAsync(OneSettings settings, string bearerToken, RemoteEngineJobRequest job, CancellationToken cancellationToken)
        => SendAsync<OneJobTicket>(
            settings,
            HttpMethod.Post,
            "/api/core/job-tickets",
            bearerToken,
            new { job.JobId, job.Capability, job.Cnpj, job.StoreId, job.TargetBusinessGroupId, settings.ProductCode },
            cancellationToken);

    /// <summary>
    /// The ticket itself is sent as the bearer token.
    /// </summary>
    public Task<OneJobTicket> ValidateJobTicketAsync(OneSettings settings, string ticket, CancellationToken cancellationToken)
        => SendAsync<OneJobTicket>(settings, HttpMethod.Get, "/api/core/job-tickets/current", ticket, null, cancellationToken);

    // Migration catalog.
    public Task<MigrationCatalog> GetMigrationCatalogAsync(OneSettings settings, string bearerToken, string? erp, CancellationToken cancellationToken)
        => SendAsync<MigrationCatalog>(
            settings,
            HttpMethod.Get,
            $"/api/core/migration/catalog?productCode={Uri.EscapeDataString(settings.ProductCode)}"
                + (string.IsNullOrWhiteSpace(erp) ? string.Empty : $"&erp={Uri.EscapeDataString(erp.Trim())}"),
            bearerToken,
            null,
            cancellationToken);

    /// <summary>
    /// The query set id is escaped, and the version goes into the path as a plain integer.
    /// </summary>
    public Task<MigrationQuery> GetMigrationQueryAsync(OneSettings settings, string bearerToken, string querySetId, int version, CancellationToken cancellationToken)
        => SendAsync<MigrationQuery>(
            settings,
            HttpMethod.Get,
            $"/api/core/migration/query-sets/{Uri.EscapeDataString(querySetId)}/versions/{version}",
            bearerToken,
            null,
            cancellationToken);

    private async Task<T> SendAsync<T>(
        OneSettings settings,
        HttpMethod method,
        string path,
        string? bearerToken,
        object? body,
        CancellationToken cancellationToken)
    {
        // The base URL is checked before any request is built.
        if (string.IsNullOrWhiteSpace(settings.BaseUrl))
        {
            throw new InvalidOperationException("URL do One nao configurada.");
        }

        using var request = new HttpRequestMessage(method, new Uri(settings.BaseUrl.TrimEnd('/') + path));
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
        }

        // A blank token sends no Authorization header; otherwise it is trimmed first.
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken.Trim());
        }

        // The linked source fires on either the caller's cancellation or the timeout below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A zero or negative TimeoutSeconds falls back to 30 seconds.
        timeout.CancelAfter(TimeSpan.FromSeconds(settings.TimeoutSeconds > 0 ? settings.TimeoutSeconds : 30));
        try
        {
            using var response = await _httpClient.SendAsync(request, timeout.Token);
            // The body is read before the status check so that error replies can supply their
            // message.
            var text = await response.Content.ReadAsStringAsync(timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                // The boolean is true for 5xx and 429. Other 4xx statuses, such as 401, set it
                // false.
                throw new OneIntegrationException(ReadMessage(text, status), status, status >= 500 || status == 429);
            }

            // A body of JSON null deserializes to null and is reported as 502.
            return JsonSerializer.Deserialize<T>(text, JsonOptions)
                ?? throw new OneIntegrationException("One retornou resposta vazia.", 502, true);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter routes only the timeout here. If the caller cancelled,
            // OperationCanceledException propagates unchanged.
            throw new OneIntegrationException("One nao respondeu no tempo configurado.", 504, true, exception);
        }
        catch (HttpRequestException exception)
        {
            // Transport failures become 503 with the boolean set.
            throw new OneIntegrationException($"One indisponivel: {exception.Message}", 503, true, exception);
        }
        catch (JsonException exception)
        {
            // A body that is not valid JSON for T becomes 502 with the boolean set.
            throw new OneIntegrationException("One retornou resposta invalida.", 502, true, exception);
        }
    }

    /// <summary>
    /// A JSON object's non-blank "message" string is used as is. Otherwise the text is generic:
    /// {"error":"x"} with 401 gives "One recusou a chamada: HTTP 401.", and a body that is not JSON
    /// falls back the same way.
    /// </summary>
    private static string ReadMessage(string text, int status)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(message.GetString()))
            {
                return message.GetString()!;
            }
        }
        catch (JsonException)
        {
        }

        return $"One recusou a chamada: HTTP {status}.";
    }
}
