/*
 * Stores CoreSettings as indented JSON in settings.json under the data root, encrypting the
 * MixFiscal token and the Gestores username and password through CoreSecretProtector. Reads
 * decrypt those fields, fill in default ICMS CFOP rules when the list is empty, and may write the
 * file back in protected form. Saves merge blank secret fields with the stored ones before
 * encrypting. GetAsync also overlays Gestores connection details from an XML file that must exist.
 */
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Core.Application.Abstractions;
using Core.Domain.Settings;

namespace Core.Infrastructure.Settings;

public sealed class FileCoreSettingsStore : ICoreSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    /// <summary>
    /// Every protect and unprotect call uses this fixed entropy; changing it makes existing
    /// encrypted values unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelmeTra.CORE.Settings.v1");
    private readonly string _path;

    public FileCoreSettingsStore()
    {
        _path = Path.Combine(CoreSettingsPaths.ResolveRoot(), "settings.json");
    }

    public async Task<CoreSettings> GetCoreAsync(CancellationToken cancellationToken)
    {
        var loaded = await ReadExistingSettingsAsync(cancellationToken)
            ?? new CoreSettings();
        // The raw loaded object is left as read so the migration check can compare the file's
        // contents with their freshly protected form.
        var unprotected = NormalizeDefaults(UnprotectSettings(loaded));
        await MigrateSecretsIfNeededAsync(loaded, unprotected, cancellationToken);
        return unprotected;
    }

    /// <summary>
    /// Unlike GetCoreAsync, this fails when the Gestores connection XML is missing or incomplete.
    /// </summary>
    public async Task<CoreSettings> GetAsync(CancellationToken cancellationToken)
    {
        var settings = await GetCoreAsync(cancellationToken);
        return ApplyGestoresConnectionXml(settings);
    }

    public async Task<CoreSettings> SaveAsync(CoreSettings settings, CancellationToken cancellationToken)
    {
        // A blank username, password or token in the incoming settings means the stored value is
        // kept, so these secrets cannot be cleared by sending empty strings; all other fields are
        // taken as given.
        var existing = await ReadExistingSettingsAsync(cancellationToken);
        if (existing is not null)
        {
            var current = UnprotectSettings(existing);
            var gestores = settings.Gestores;
            if (string.IsNullOrWhiteSpace(gestores.Username))
            {
                gestores = gestores with { Username = current.Gestores.Username };
            }

            if (string.IsNullOrWhiteSpace(gestores.Password))
            {
                gestores = gestores with { Password = current.Gestores.Password };
            }

            settings = settings with
            {
                MixFiscal = settings.MixFiscal with
                {
                    Token = string.IsNullOrWhiteSpace(settings.MixFiscal.Token)
                        ? current.MixFiscal.Token
                        : settings.MixFiscal.Token
                },
                Gestores = gestores
            };
        }

        var unprotected = NormalizeDefaults(settings);
        var protectedSettings = ProtectSettings(unprotected);
        await WriteSettingsAsync(protectedSettings, cancellationToken);
        return unprotected;
    }

    /// <summary>
    /// Returns null when settings.json does not exist; GetCoreAsync then starts from a new
    /// CoreSettings and SaveAsync skips the merge.
    /// </summary>
    private async Task<CoreSettings?> ReadExistingSettingsAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<CoreSettings>(stream, JsonOptions, cancellationToken);
    }

    private async Task MigrateSecretsIfNeededAsync(CoreSettings loaded, CoreSettings unprotected, CancellationToken cancellationToken)
    {
        var protectedSettings = ProtectSettings(unprotected);
        // Blank secrets compare equal because ProtectString passes them through. A plaintext
        // secret in the file differs from its protected form, and an empty rule list differs once
        // defaults are filled, so either case triggers a write.
        if (loaded.MixFiscal.Token == protectedSettings.MixFiscal.Token &&
            loaded.Gestores.Username == protectedSettings.Gestores.Username &&
            loaded.Gestores.Password == protectedSettings.Gestores.Password &&
            loaded.Tax.IcmsCfopRules.Count == protectedSettings.Tax.IcmsCfopRules.Count)
        {
            return;
        }

        await WriteSettingsAsync(protectedSettings, cancellationToken);
    }

    private async Task WriteSettingsAsync(CoreSettings settings, CancellationToken cancellationToken)
    {
        // The settings are serialised to settings.json.tmp first and then swapped in: File.Replace
        // keeps the previous file as settings.json.bak, and Move is used when no file exists yet.
        // A serialisation that fails part-way leaves settings.json untouched.
        var tempPath = _path + ".tmp";
        var backupPath = _path + ".bak";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
        }

        if (File.Exists(_path))
        {
            File.Replace(tempPath, _path, backupPath, ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(tempPath, _path);
        }
    }

    private static CoreSettings ProtectSettings(CoreSettings settings)
    {
        return settings with
        {
            MixFiscal = settings.MixFiscal with
            {
                Token = ProtectSecret(settings.MixFiscal.Token)
            },
            Gestores = settings.Gestores with
            {
                Username = ProtectSecret(settings.Gestores.Username),
                Password = ProtectSecret(settings.Gestores.Password)
            }
        };
    }

    private static CoreSettings NormalizeDefaults(CoreSettings settings)
    {
        // Only an empty rule list is replaced with DefaultIcmsCfopRules.All; a non-empty list is
        // kept as it is.
        if (settings.Tax.IcmsCfopRules.Count > 0)
        {
            return settings;
        }

        return settings with
        {
            Tax = settings.Tax with
            {
                IcmsCfopRules = DefaultIcmsCfopRules.All
            }
        };
    }

    private static CoreSettings UnprotectSettings(CoreSettings settings)
    {
        return settings with
        {
            MixFiscal = settings.MixFiscal with
            {
                Token = UnprotectSecret(settings.MixFiscal.Token)
            },
            Gestores = settings.Gestores with
            {
                Username = UnprotectSecret(settings.Gestores.Username),
                Password = UnprotectSecret(settings.Gestores.Password)
            }
        };
    }

    private static string ProtectSecret(string value)
    {
        return CoreSecretProtector.ProtectString(value, Entropy);
    }

    private static string UnprotectSecret(string value)
    {
        return CoreSecretProtector.UnprotectString(value, Entropy);
    }

    private static CoreSettings ApplyGestoresConnectionXml(CoreSettings settings)
    {
        // A blank ConnectionXmlPath falls back to a fixed default path.
        var path = string.IsNullOrWhiteSpace(settings.Gestores.ConnectionXmlPath)
            ? "C:\\Gestor\\Gestores\\Conexao.xml"
            : settings.Gestores.ConnectionXmlPath;

        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "Arquivo de conexao do Gestores nao encontrado: " + path + ". O CORE precisa desse arquivo para localizar o servidor do Gestores.",
                path);
        }

        try
        {
            var document = XDocument.Load(path);
            // Only the first ROW element found anywhere in the document is used.
            var row = document
                .Descendants("ROW")
                .FirstOrDefault();
            if (row is null)
            {
                throw new InvalidOperationException("Arquivo de conexao do Gestores sem elemento ROW: " + path + ".");
            }

            var host = ReadAttribute(row, "NOM_SVR", "HOST", "SERVER", "SERVIDOR");
            var portValue = ReadAttribute(row, "NUM_POR", "PORT", "PORTA");
            var database = ReadAttribute(row, "NOM_DB", "DATABASE", "BANCO", "DB");
            var username = ReadAttribute(row,
                "NOM_USU",
                "NOM_USR",
                "USUARIO",
                "USERNAME",
                "USER",
                "USR",
                "LOGIN",
                "NOM_USUARIO");
            var password = ReadAttribute(row,
                "SENHA",
                "PASSWORD",
                "PASS",
                "PWD",
                "NOM_SEN",
                "DES_SEN",
                "SENHA_BD",
                "DB_PASSWORD");

            if (string.IsNullOrWhiteSpace(host))
            {
                throw new InvalidOperationException("Arquivo de conexao do Gestores sem NOM_SVR: " + path + ".");
            }

            // The port must parse as an int; a missing port reads as an empty string and fails
            // here.
            if (!int.TryParse(portValue, out var port))
            {
                throw new InvalidOperationException("Arquivo de conexao do Gestores sem NUM_POR valido: " + path + ".");
            }

            if (string.IsNullOrWhiteSpace(database))
            {
                throw new InvalidOperationException("Arquivo de conexao do Gestores sem NOM_DB: " + path + ".");
            }

            // Host, port and database come from the XML. Username and password come from it only
            // when present; otherwise the stored values remain.
            var gestores = settings.Gestores with
            {
                ConnectionXmlPath = path,
                Host = host,
                Port = port,
                Database = database,
                Username = string.IsNullOrWhiteSpace(username) ? settings.Gestores.Username : username,
                Password = string.IsNullOrWhiteSpace(password) ? settings.Gestores.Password : password
            };

            return settings with { Gestores = gestores };
        }
        catch (Exception ex) when (ex is not FileNotFoundException and not InvalidOperationException)
        {
            // The exceptions thrown above pass through unchanged. Anything else, such as malformed
            // XML or an I/O error, is wrapped with the path and the original message.
            throw new InvalidOperationException("Nao foi possivel ler o arquivo de conexao do Gestores: " + path + ". Detalhe: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Tries the names in the order given and returns the trimmed value of the first attribute
    /// whose name matches case-insensitively and whose content is non-blank, or an empty string if
    /// none does. For example, with NUM_POR and PORT absent and porta=" 5432 ", the port lookup
    /// returns "5432".
    /// </summary>
    private static string ReadAttribute(XElement element, params string[] names)
    {
        foreach (var name in names)
        {
            var value = element
                .Attributes()
                .FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
                ?.Value
                .Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }
}
