/*
 * Keeps one A1 certificate in PKCS#12 form, together with its password, in a single JSON file
 * under the core settings root. SaveAsync checks the input, opens the certificate with the
 * password, and requires a private key and a validity date still in the future. It then stores
 * readable metadata next to the certificate bytes and password, both passed through
 * CoreSecretProtector. GetStatusAsync reads back only the metadata, and RemoveAsync deletes the
 * file. Writes go to a temporary file first, which then replaces or becomes the real one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Core.Application.Abstractions;
using Core.Domain.Settings;
using System.Security.Cryptography.X509Certificates;

namespace Core.Infrastructure.Settings;

public sealed class SefazGtinCertificateStore : ISefazGtinCertificateStore
{
    /// <summary>
    /// The same entropy bytes are passed to every protect call in this class.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelmeTra.CORE.SefazGtinCertificate.v1");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _path;

    public SefazGtinCertificateStore()
    {
        // The path is fixed at construction, so every call on one instance works on the same file.
        _path = Path.Combine(CoreSettingsPaths.ResolveRoot(), "sefaz-gtin-certificate.json");
    }

    public async Task<SefazGtinCertificateStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        StoredCertificate? saved = await ReadAsync(cancellationToken);
        // With no saved file, the default status object is returned. ToStatus always sets
        // Configured to true.
        return saved is null
            ? new SefazGtinCertificateStatus()
            : ToStatus(saved, "Certificado A1 configurado para consulta GTIN SEFAZ/SVRS.");
    }

    public async Task<SefazGtinCertificateStatus> SaveAsync(
        string fileName,
        byte[] certificateBytes,
        string password,
        CancellationToken cancellationToken)
    {
        if (certificateBytes.Length == 0)
        {
            throw new InvalidOperationException("Selecione um arquivo de certificado A1 em formato .pfx ou .p12.");
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("Informe a senha do certificado A1.");
        }

        // Only the file name is checked here. The content itself is checked by LoadCertificate
        // next.
        var extension = Path.GetExtension(fileName);
        if (!string.Equals(extension, ".pfx", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".p12", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("O certificado A1 precisa estar em formato .pfx ou .p12.");
        }

        // EphemeralKeySet keeps the private key in memory rather than in a key store, and the
        // using statement releases it after validation.
        using var certificate = LoadCertificate(certificateBytes, password);
        if (!certificate.HasPrivateKey)
        {
            throw new InvalidOperationException("O arquivo informado não possui chave privada. A consulta GTIN exige certificado A1 completo.");
        }

        // NotAfter is in local time, so it is compared with DateTime.Now. A certificate that
        // expires exactly now is rejected.
        if (certificate.NotAfter <= DateTime.Now)
        {
            throw new InvalidOperationException("O certificado A1 está vencido.");
        }

        // Path.GetFileName drops any directories from the name. Only Certificate and Password are
        // protected; the other fields are saved as plain text.
        var saved = new StoredCertificate
        {
            FileName = Path.GetFileName(fileName),
            Subject = certificate.Subject,
            Document = ExtractDocument(certificate.Subject),
            ValidUntil = new DateTimeOffset(certificate.NotAfter),
            Certificate = ProtectBytes(certificateBytes),
            Password = ProtectString(password)
        };

        await WriteAsync(saved, cancellationToken);
        return ToStatus(saved, "Certificado A1 validado e salvo com segurança.");
    }

    public Task RemoveAsync(CancellationToken cancellationToken)
    {
        // Only the main file is deleted. A leftover ".bak" or ".tmp" file beside it is not
        // removed.
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }

        return Task.CompletedTask;
    }

    private async Task<StoredCertificate?> ReadAsync(CancellationToken cancellationToken)
    {
        // A file containing JSON null also yields null, which looks the same as having no
        // certificate.
        if (!File.Exists(_path))
        {
            return null;
        }

        await using FileStream stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<StoredCertificate>(stream, JsonOptions, cancellationToken);
    }

    private async Task WriteAsync(StoredCertificate certificate, CancellationToken cancellationToken)
    {
        var tempPath = _path + ".tmp";
        var backupPath = _path + ".bak";

        // The block closes the stream before Replace or Move runs, because those need the
        // temporary file closed.
        await using (FileStream stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, certificate, JsonOptions, cancellationToken);
        }

        if (File.Exists(_path))
        {
            // Replace needs an existing destination and keeps the previous file as ".bak",
            // overwriting any earlier backup. The first save uses Move instead.
            File.Replace(tempPath, _path, backupPath, ignoreMetadataErrors: true);
            return;
        }

        File.Move(tempPath, _path);
    }

    private static X509Certificate2 LoadCertificate(byte[] bytes, string password)
    {
        try
        {
            // A wrong password and a malformed file both surface as CryptographicException. Other
            // exception types pass through unwrapped.
            return X509CertificateLoader.LoadPkcs12(bytes, password, X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (CryptographicException exception)
        {
            throw new InvalidOperationException("Não foi possível abrir o certificado A1 com a senha informada.", exception);
        }
    }

    private static SefazGtinCertificateStatus ToStatus(StoredCertificate saved, string message)
    {
        return new SefazGtinCertificateStatus
        {
            Configured = true,
            FileName = saved.FileName,
            Subject = saved.Subject,
            Document = saved.Document,
            ValidUntil = saved.ValidUntil,
            Message = message
        };
    }

    private static string ExtractDocument(string subject)
    {
        // The pattern takes the value of a SERIALNUMBER attribute or an OID.2.16.76.1.3.*
        // attribute, up to the next comma. Only the first match is used.
        var match = Regex.Match(
            subject,
            @"(?:SERIALNUMBER|OID\.2\.16\.76\.1\.3\.\d+)\s*=\s*([^,]+)",
            RegexOptions.IgnoreCase);

        if (match.Success)
        {
            // Only digits are kept, so "SERIALNUMBER=123.456.789-01" gives "12345678901". Values
            // with fewer than 11 digits, or no match at all, yield an empty string.
            var value = new string(match.Groups[1].Value.Where(char.IsDigit).ToArray());
            if (value.Length is >= 11)
            {
                return value;
            }
        }

        return string.Empty;
    }

    private static string ProtectBytes(byte[] bytes)
        => CoreSecretProtector.ProtectBytes(bytes, Entropy);

    private static string ProtectString(string value)
        => ProtectBytes(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// This is the shape written to disk. Certificate and Password hold protected strings, not the
    /// raw bytes or text.
    /// </summary>
    private sealed record StoredCertificate
    {
        public string FileName { get; init; } = string.Empty;
        public string Subject { get; init; } = string.Empty;
        public string Document { get; init; } = string.Empty;
        public DateTimeOffset ValidUntil { get; init; }
        public string Certificate { get; init; } = string.Empty;
        public string Password { get; init; } = string.Empty;
    }
}
