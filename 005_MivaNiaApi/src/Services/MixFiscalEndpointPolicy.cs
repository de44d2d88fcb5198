namespace MivaNia.Api.Services;

/// <summary>The MixFiscal API base address kept in the settings.</summary>
public static class MixFiscalEndpointPolicy
{
    public const string DefaultBaseUrl = "https://integracao.mixfiscal.com.br/v1";

    /// <summary>
    /// A blank value, or one that is no absolute http(s) address, gives the default; others are
    /// trimmed and lose a trailing slash, so "http://127.0.0.1:9000/v1/" gives "http://127.0.0.1:9000/v1".
    /// </summary>
    public static string NormalizeOrDefault(string? baseUrl) =>
        Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? baseUrl!.Trim().TrimEnd('/')
            : DefaultBaseUrl;
}

/// <summary>The MixFiscal routes of the fiscal entry (escrituracao), under FiscalEntry.BaseUrl.</summary>
public static class FiscalEntryMixFiscalUris
{
    public static Uri Build(string? baseUrl, string path) =>
        new($"{MixFiscalEndpointPolicy.NormalizeOrDefault(baseUrl)}/{path.TrimStart('/')}");

    /// <summary>One page of the access keys whose status is CLASSIFICADO, with no period filter.</summary>
    public static Uri ClassifiedKeys(Models.FiscalEntrySettingsDto settings, int page, int limit) =>
        Build(settings.BaseUrl, $"nfe/dados-essenciais/chaves-acesso?status=CLASSIFICADO&page={page}&limit={limit}");

    /// <summary>The classified document of one access key (DocumentoFiscal, Emitente, Destinatario, Itens...).</summary>
    public static Uri Document(Models.FiscalEntrySettingsDto settings, string accessKey) =>
        Build(settings.BaseUrl, $"nfe/dados-essenciais/{Uri.EscapeDataString(accessKey.Trim())}");
}
