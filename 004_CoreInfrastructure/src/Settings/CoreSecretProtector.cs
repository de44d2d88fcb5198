/*
 * Encrypts and decrypts settings secrets as prefixed strings. On Windows it uses DPAPI for the
 * current user; elsewhere it uses AES-GCM with a key taken from an environment variable or a
 * generated key file. The prefix records which scheme produced a value, so decryption takes the
 * matching path, and unprefixed text is returned unchanged as plaintext. The caller's entropy
 * bytes bind each value: they serve as DPAPI entropy, as AES associated data, and as the salt when
 * a key is derived from a passphrase.
 */
using System.Security.Cryptography;
using System.Text;

namespace Core.Infrastructure.Settings;

internal static class CoreSecretProtector
{
    private const string DpapiPrefix = "dpapi:v1:";
    private const string AesPrefix = "aesgcm:v1:";

    public static string ProtectString(string value, byte[] entropy)
    {
        // Blank values and values that already carry a known prefix pass through unchanged, so
        // protecting twice does not encrypt twice.
        if (string.IsNullOrWhiteSpace(value) ||
            value.StartsWith(DpapiPrefix, StringComparison.Ordinal) ||
            value.StartsWith(AesPrefix, StringComparison.Ordinal))
        {
            return value;
        }

        return ProtectBytes(Encoding.UTF8.GetBytes(value), entropy);
    }

    public static string UnprotectString(string value, byte[] entropy)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (value.StartsWith(DpapiPrefix, StringComparison.Ordinal))
        {
            // DPAPI output can only be opened on Windows by the same user, so a value saved on
            // Windows fails here until the settings are saved again.
            if (!OperatingSystem.IsWindows())
            {
                throw new InvalidOperationException("As credenciais salvas do CORE usam DPAPI do Windows e nao podem ser abertas neste servidor Linux. Salve as configuracoes novamente neste ambiente.");
            }

            try
            {
                var payload = Convert.FromBase64String(value[DpapiPrefix.Length..]);
                var bytes = ProtectedData.Unprotect(payload, entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                throw new InvalidOperationException("Nao foi possivel abrir as credenciais salvas do CORE. Elas foram protegidas para este usuario do Windows.", ex);
            }
        }

        if (value.StartsWith(AesPrefix, StringComparison.Ordinal))
        {
            var bytes = UnprotectAes(value[AesPrefix.Length..], entropy);
            return Encoding.UTF8.GetString(bytes);
        }

        // A value with no recognised prefix is treated as stored plaintext.
        return value;
    }

    public static string ProtectBytes(byte[] bytes, byte[] entropy)
    {
        if (OperatingSystem.IsWindows())
        {
            var protectedBytes = ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser);
            return DpapiPrefix + Convert.ToBase64String(protectedBytes);
        }

        return AesPrefix + ProtectAes(bytes, entropy);
    }

    private static string ProtectAes(byte[] bytes, byte[] entropy)
    {
        // The stored payload is a 12-byte random nonce, then a 16-byte tag, then the ciphertext,
        // all base64-encoded; UnprotectAes slices at the same offsets.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var ciphertext = new byte[bytes.Length];
        using var aes = new AesGcm(LoadOrCreateAesKey(entropy), tag.Length);
        aes.Encrypt(nonce, bytes, ciphertext, tag, entropy);

        var payload = new byte[nonce.Length + tag.Length + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, payload, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, payload, nonce.Length, tag.Length);
        Buffer.BlockCopy(ciphertext, 0, payload, nonce.Length + tag.Length, ciphertext.Length);
        return Convert.ToBase64String(payload);
    }

    private static byte[] UnprotectAes(string payloadText, byte[] entropy)
    {
        try
        {
            var payload = Convert.FromBase64String(payloadText);
            // The minimum is 12 nonce bytes plus 16 tag bytes plus at least one ciphertext byte.
            // For example, a 5-byte secret gives a 33-byte payload: nonce [0..12), tag [12..28),
            // ciphertext [28..33).
            if (payload.Length < 12 + 16 + 1)
            {
                throw new FormatException("Payload AES invalido.");
            }

            var nonce = payload[..12];
            var tag = payload[12..28];
            var ciphertext = payload[28..];
            var plaintext = new byte[ciphertext.Length];
            using var aes = new AesGcm(LoadOrCreateAesKey(entropy), tag.Length);
            // Decrypt throws on a tag mismatch, which happens when the key or entropy differs from
            // the one used to encrypt; the catch below wraps that error.
            aes.Decrypt(nonce, ciphertext, tag, plaintext, entropy);
            return plaintext;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            throw new InvalidOperationException("Nao foi possivel abrir as credenciais salvas do CORE neste servidor.", ex);
        }
    }

    /// <summary>
    /// Keys are looked up in this order: the CORE_SETTINGS_SECRET_KEY variable, then an existing
    /// core-secret.key under the data root, then a new random 32-byte key written to that file.
    /// Changing the variable or losing the file makes earlier AES values undecryptable.
    /// </summary>
    private static byte[] LoadOrCreateAesKey(byte[] entropy)
    {
        var configured = Environment.GetEnvironmentVariable("CORE_SETTINGS_SECRET_KEY");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return DeriveKey(configured, entropy);
        }

        var keyPath = Path.Combine(CoreSettingsPaths.ResolveRoot(), "core-secret.key");
        if (File.Exists(keyPath))
        {
            return Convert.FromBase64String(File.ReadAllText(keyPath));
        }

        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllText(keyPath, Convert.ToBase64String(key));
        TryRestrictKeyFile(keyPath);
        return key;
    }

    private static byte[] DeriveKey(string configured, byte[] entropy)
    {
        try
        {
            // Base64 text that decodes to exactly 32 bytes is used as the raw AES-256 key.
            // Anything else, including non-base64 text, is treated as a passphrase and run through
            // PBKDF2-SHA256 with 200,000 iterations and the entropy as salt.
            var key = Convert.FromBase64String(configured);
            if (key.Length == 32)
            {
                return key;
            }
        }
        catch (FormatException)
        {
        }

        return Rfc2898DeriveBytes.Pbkdf2(
            configured,
            entropy,
            200_000,
            HashAlgorithmName.SHA256,
            32);
    }

    private static void TryRestrictKeyFile(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // Limits the key file to owner read/write; any failure here is ignored and the key is
            // still returned.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
