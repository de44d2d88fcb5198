/*
 * Forwards the product-catalog and sequence-check operations as HTTP calls to a fiscal engine on
 * the local machine instead of querying a database. Each public method builds a route under
 * /api/catalog, with the branch and any escaped barcode or table list in the query string, and
 * passes it to SendAsync. SendAsync uses GET when there is no body and POST otherwise. It reads
 * the control key and engine address from the environment on every call, and turns refusals and
 * connection failures into InvalidOperationException.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Core.Application.Abstractions;
using Core.Domain.Gestores;
using Core.Domain.Products;
using Core.Domain.Settings;
using Dapper;
using Npgsql;

namespace Core.Infrastructure.Gestores;

public sealed class GestoresProductRepository : IGestoresProductRepository, IGestoresSequenceService
{
    /// <summary>
    /// Supplied by the constructor and used for every request; this class never disposes it.
    /// </summary>
    HttpClient client;
    public GestoresProductRepository(HttpClient client) =>
        this.client = client;

    // O motor fiscal local é acessado em localhost por HTTP, autenticado pela chave de controle local.
    async Task<T> SendAsync<T>(string route, object? body, CancellationToken ct)
    {
        // The key comes from MIVANIA_LOCAL_CONTROL_KEY first. The file, whose path
        // MIVANIA_LOCAL_CONTROL_KEY_FILE may override, is read and trimmed only when that variable
        // is missing or blank.
        var path = Environment.GetEnvironmentVariable("MIVANIA_LOCAL_CONTROL_KEY_FILE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MivaNia", "Backends", "local-control-api-key.txt");
        var apiKey = Environment.GetEnvironmentVariable("MIVANIA_LOCAL_CONTROL_KEY");

        if (string.IsNullOrWhiteSpace(apiKey) && File.Exists(path))
            apiKey = (await File.ReadAllTextAsync(path, ct)).Trim();

        if (string.IsNullOrWhiteSpace(apiKey))
            throw Unavailable();

        var engineUrl = Environment.GetEnvironmentVariable("CORE_MIVANIA_URL")
            ?? "http://127.0.0.1:5038";

        // Only an absolute plain-http address on a loopback host is accepted, so the key header
        // goes only to this machine; an https or remote address throws before any request is
        // built.
        if (!Uri.TryCreate(engineUrl, UriKind.Absolute, out var baseUri)
            || !baseUri.IsLoopback
            || baseUri.Scheme != Uri.UriSchemeHttp)
        {
            throw new InvalidOperationException("Endereco do motor fiscal local invalido.");
        }

        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post,
            new Uri(baseUri, route));

        request.Headers.Add("X-MivaNia-Control-Key", apiKey);

        if (body is not null)
            request.Content = JsonContent.Create(body);

        try
        {
            using var response = await client.SendAsync(request, ct);
            // This exception is not an HttpRequestException, so it passes through the catch below;
            // only connection failures become the Unavailable message.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"O IntegraçãoMix recusou a operacao de cadastro (HTTP {(int)response.StatusCode}). Confira a configuracao e a versao do servico local.");
            // When T is ProductGestoresInfo, a null JSON body is returned as default, so a product
            // lookup can come back empty; for any other type a null body throws.
            return await response.Content.ReadFromJsonAsync<T>(ct)
                ?? (typeof(T) == typeof(ProductGestoresInfo) ? default(T)! : throw new InvalidOperationException("Resposta vazia do motor fiscal local."));
        }
        catch (HttpRequestException)
        {
            throw Unavailable();
        }
    }

    static InvalidOperationException Unavailable() =>
        new("A conexao com o Gestores sera executada pelo motor IntegraçãoMix no cliente via Core local e RemoteEngine.");

    public Task<GestoresStatus> ValidateAsync(GestoresSettings s, CancellationToken ct) =>
        SendAsync<GestoresStatus>($"/api/catalog/status?branch={s.Branch}", null, ct);

    public Task<bool> IsBarcodeAvailableAsync(GestoresSettings s, string barcode, CancellationToken ct) =>
        SendAsync<bool>($"/api/catalog/barcode-availability?branch={s.Branch}&barcode={Uri.EscapeDataString(barcode)}", null, ct);

    public Task<IReadOnlyList<ProductBranch>> ListBranchesAsync(GestoresSettings s, CancellationToken ct) =>
        SendAsync<IReadOnlyList<ProductBranch>>($"/api/catalog/branches?branch={s.Branch}", null, ct);

    public Task<IReadOnlyList<ProductBrand>> ListBrandsAsync(GestoresSettings s, CancellationToken ct) =>
        SendAsync<IReadOnlyList<ProductBrand>>($"/api/catalog/brands?branch={s.Branch}", null, ct);

    public Task<ProductGestoresInfo?> FindProductAsync(GestoresSettings s, string barcode, CancellationToken ct) =>
        SendAsync<ProductGestoresInfo?>($"/api/catalog/product?branch={s.Branch}&barcode={Uri.EscapeDataString(barcode)}", null, ct);

    public Task<ProductRegistrationResult> RegisterProductAsync(GestoresSettings s, ProductRegistrationOptions o, CancellationToken ct) =>
        SendAsync<ProductRegistrationResult>("/api/catalog/register", o with { Branch = s.Branch, CadastroBranch = 0 }, ct);

    public Task<GestoresBranchResolution> ResolveCadastroBranchAsync(GestoresSettings s, int branch, CancellationToken ct) =>
        SendAsync<GestoresBranchResolution>($"/api/catalog/cadastro-branch?branch={branch}", null, ct);

    public Task<GestoresSequenceStatus> ValidateSequencesAsync(GestoresSettings s, int branch,
        IReadOnlyList<string> tables, CancellationToken ct) =>
        SendAsync<GestoresSequenceStatus>(
            $"/api/catalog/sequences?branch={branch}&tables={Uri.EscapeDataString(string.Join(',', tables))}", null, ct);
}
