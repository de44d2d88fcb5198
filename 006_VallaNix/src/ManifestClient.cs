/*
 * Fetches an update manifest as JSON, resolves each package and component URL against the manifest
 * address, and downloads those files into the cache directory with a SHA-256 check.
 * GetManifestAsync must run first, because the download methods need the ResolvedUri it fills in
 * and throw when it is null. Every address passes through EnsureAllowedUri, both the manifest's
 * own and each resolved one. A download is written to a .tmp file, hashed, and only then moved
 * onto the final name.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace VallaNix;

public sealed class ManifestClient
{
    private readonly HttpClient _httpClient;
    private readonly UpdaterOptions _options;
    private readonly ILogger<ManifestClient> _logger;

    public ManifestClient(HttpClient httpClient, UpdaterOptions options, ILogger<ManifestClient> logger)
    {
        _httpClient = httpClient;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when ManifestUrl is blank or the JSON body deserializes to null; a relative or
    /// malformed ManifestUrl makes the Uri constructor throw instead.
    /// </summary>
    public async Task<UpdateManifest?> GetManifestAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_options.ManifestUrl))
        {
            _logger.LogWarning("VallaNix: ManifestUrl nao configurado.");
            return null;
        }

        var manifestUri = new Uri(_options.ManifestUrl, UriKind.Absolute);
        EnsureAllowedUri(manifestUri);

        var manifest = await _httpClient.GetFromJsonAsync<UpdateManifest>(manifestUri, cancellationToken);
        if (manifest is null)
        {
            return null;
        }

        foreach (var package in manifest.Packages)
        {
            if (!string.IsNullOrWhiteSpace(package.Url))
            {
                package.ResolvedUri = new Uri(manifestUri, package.Url);
                EnsureAllowedUri(package.ResolvedUri);
            }
        }

        foreach (var component in manifest.Components)
        {
            if (!string.IsNullOrWhiteSpace(component.Url))
            {
                component.ResolvedUri = new Uri(manifestUri, component.Url);
                EnsureAllowedUri(component.ResolvedUri);
            }
        }

        return manifest;
    }

    /// <summary>
    /// Returns the final zip path in CacheDir, named from version and package.Runtime as given.
    /// </summary>
    public async Task<string> DownloadPackageAsync(UpdatePackage package, string version, CancellationToken cancellationToken)
    {
        if (package.ResolvedUri is null)
        {
            throw new InvalidOperationException("Pacote sem URL resolvida.");
        }

        Directory.CreateDirectory(_options.CacheDir);
        var target = Path.Combine(_options.CacheDir, $"GarrobexEngineV2-{version}-{package.Runtime}.zip");
        var temp = target + ".tmp";

        await using (var input = await _httpClient.GetStreamAsync(package.ResolvedUri, cancellationToken))
        await using (var output = File.Create(temp))
        {
            await input.CopyToAsync(output, cancellationToken);
        }

        // The hash is taken from the finished temp file after both streams are closed. On a
        // mismatch the temp file is deleted, so a bad download never takes the target name. Case
        // is ignored because ToHexString yields upper-case hex.
        var actualHash = await ComputeSha256Async(temp, cancellationToken);
        if (!actualHash.Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new InvalidOperationException($"Hash SHA256 invalido para o pacote {package.ResolvedUri}. Esperado {package.Sha256}, obtido {actualHash}.");
        }

        // An earlier file of the same name is removed first, because File.Move without overwrite
        // throws when the destination exists.
        if (File.Exists(target))
        {
            File.Delete(target);
        }

        File.Move(temp, target);
        return target;
    }

    public async Task<string> DownloadComponentAsync(UpdateComponent component, CancellationToken cancellationToken)
    {
        if (component.ResolvedUri is null)
        {
            throw new InvalidOperationException($"Componente {component.Product} sem URL resolvida.");
        }

        Directory.CreateDirectory(_options.CacheDir);
        // Each part is cleaned before joining; for example, product " my app " becomes "my-app".
        var productFileSegment = SafeFileSegment(component.Product);
        var versionFileSegment = SafeFileSegment(component.Version);
        var runtimeFileSegment = SafeFileSegment(component.Runtime);
        var target = Path.Combine(_options.CacheDir, $"{productFileSegment}-{versionFileSegment}-{runtimeFileSegment}.zip");
        var temp = target + ".tmp";

        await using (var input = await _httpClient.GetStreamAsync(component.ResolvedUri, cancellationToken))
        await using (var output = File.Create(temp))
        {
            await input.CopyToAsync(output, cancellationToken);
        }

        var actualHash = await ComputeSha256Async(temp, cancellationToken);
        if (!actualHash.Equals(component.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new InvalidOperationException($"Hash SHA256 invalido para o componente {component.Product} em {component.ResolvedUri}. Esperado {component.Sha256}, obtido {actualHash}.");
        }

        if (File.Exists(target))
        {
            File.Delete(target);
        }

        File.Move(temp, target);
        return target;
    }

    private void EnsureAllowedUri(Uri uri)
    {
        // Only the scheme is checked. With RequireHttps false, any scheme passes.
        if (_options.RequireHttps && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException($"URL insegura recusada pelo updater: {uri}. Use HTTPS ou configure RequireHttps=false apenas em rede controlada.");
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var bytes = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Trims the value, then replaces every invalid file-name character and every whitespace
    /// character with '-'. A blank value yields an empty string.
    /// </summary>
    private static string SafeFileSegment(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(value
            .Trim()
            .Select(character => invalidChars.Contains(character) || char.IsWhiteSpace(character) ? '-' : character)
            .ToArray());
    }
}
