/*
 * Keeps a state file on disk while a local update runs, so an interrupted update leaves a marker
 * asking for repair. Begin creates the root folder, ensures a local control key exists, writes
 * status "updating" and returns a tracker. The caller then calls Complete, which deletes the state
 * file, or Fail, which rewrites it as "recovery_required". Disposing without either also calls
 * Fail, so a using block left by an exception keeps the recovery state. Key and state files are
 * written under a temporary name and then moved into place.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace VallaNix;

public sealed class MivaNiaUpdateRecovery : IDisposable
{
    public const string LocalControlKeyFileName = "local-control-api-key.txt";
    public const string StateFileName = "update-state.json";

    private readonly string _backendRoot;
    /// <summary>
    /// Set by Complete or Fail so that Dispose does not write the recovery state again.
    /// </summary>
    private bool _completed;
    private string? _version;
    private string[] _products = [];

    private MivaNiaUpdateRecovery(string backendRoot)
    {
        _backendRoot = backendRoot;
    }

    public static MivaNiaUpdateRecovery Begin(string backendRoot, string? version, IEnumerable<string> products)
    {
        if (string.IsNullOrWhiteSpace(backendRoot))
        {
            throw new ArgumentException("A raiz local do MivaNia e obrigatoria.", nameof(backendRoot));
        }

        Directory.CreateDirectory(backendRoot);
        EnsureLocalControlKey(backendRoot);
        // The product list is copied once, so the "updating" record and any later Fail use the
        // same names.
        var pendingProducts = products.ToArray();
        WriteState(backendRoot, "updating", "Atualizando componentes locais do MivaNia.", version, pendingProducts);
        return new MivaNiaUpdateRecovery(backendRoot) { _version = version, _products = pendingProducts };
    }

    /// <summary>
    /// A key of at least 32 characters after trimming is kept as is. Otherwise 32 random bytes are
    /// written as 64 hex characters.
    /// </summary>
    public static void EnsureLocalControlKey(string backendRoot)
    {
        var path = Path.Combine(backendRoot, LocalControlKeyFileName);
        var current = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        if (current.Length >= 32)
        {
            return;
        }

        // The GUID suffix gives each writer its own temp file. The finally block removes the temp
        // file if the write or the move fails; after a successful move it no longer exists.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            File.Move(temp, path, true);
            // Permissions are set only on a newly written key; an existing long-enough key keeps
            // its current access.
            ProtectNewKey(path);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Deletes the state file instead of writing a success status, so nothing remains after a
    /// confirmed update.
    /// </summary>
    public void Complete()
    {
        var statePath = Path.Combine(_backendRoot, StateFileName);
        if (File.Exists(statePath)) File.Delete(statePath);
        _completed = true;
    }

    public void Fail(Exception? error)
    {
        WriteState(
            _backendRoot,
            "recovery_required",
            "A atualizacao local foi interrompida. Execute o reparo do MivaNia antes de usar operacoes fiscais.",
            _version,
            _products);
        _completed = true;
    }

    public void Dispose()
    {
        if (!_completed) Fail(new InvalidOperationException("Atualizacao interrompida antes da confirmacao."));
    }

    private static void WriteState(string backendRoot, string status, string message, string? version, IEnumerable<string> products)
    {
        // Blank names are dropped, duplicates are merged ignoring case (the first spelling is
        // kept), and the result is sorted ignoring case. For example, ["b","A","a"," "] becomes
        // ["A","b"].
        var payload = new
        {
            schemaVersion = 1,
            status,
            message,
            version,
            updatedAt = DateTimeOffset.UtcNow,
            pendingProducts = products
                .Where(product => !string.IsNullOrWhiteSpace(product))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(product => product, StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
        var path = Path.Combine(backendRoot, StateFileName);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(payload));
            // The JSON is fully written to the temp file before it replaces any previous state
            // file.
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void ProtectNewKey(string path)
    {
        // On other systems the key keeps the default file permissions.
        if (!OperatingSystem.IsWindows()) return;
        var security = new System.Security.AccessControl.FileSecurity();
        var serviceAccount = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
        var administrators = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
        var interactiveUsers = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.InteractiveSid, null);

        // Inherited rules are discarded, so only the three rules below apply: full control for
        // LocalSystem and Administrators, and read and execute access without write for
        // interactive users.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(serviceAccount, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(administrators, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            interactiveUsers,
            System.Security.AccessControl.FileSystemRights.ReadData
                | System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes
                | System.Security.AccessControl.FileSystemRights.ExecuteFile
                | System.Security.AccessControl.FileSystemRights.ReadAttributes
                | System.Security.AccessControl.FileSystemRights.ReadPermissions
                | System.Security.AccessControl.FileSystemRights.Synchronize,
            System.Security.AccessControl.AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }
}
