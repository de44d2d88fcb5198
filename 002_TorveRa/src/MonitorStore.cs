/*
 * Keeps a saved list of executables that should stay running, and starts those that are enabled,
 * present on disk and not already running. The list is stored as indented JSON under Root and
 * cached in memory after the first load. Every read and write of the list happens under Sync, and
 * List hands out copies, so callers never edit cached entries. EnsureRunningAsync lets one pass
 * run at a time. It records each start attempt and its error on the entry, then saves. A program
 * counts as running if a process this class started is still alive, or if a process with the same
 * file name has a matching main module path.
 */
using System.Diagnostics;
using System.Text.Json;
namespace TorveRa;
internal sealed class MonitoredProgram
{
    public string Path { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public DateTimeOffset? LastStartAttempt { get; set; }
    public string? LastError { get; set; }
}
internal static class MonitorStore
{
    /// <summary>
    /// A non-empty environment variable overrides the folder; otherwise a fixed subfolder of the
    /// common application data folder is used.
    /// </summary>
    internal static readonly string Root = Environment.GetEnvironmentVariable("TORVERA_DATA_DIR") is { Length: > 0 } dataDir ? dataDir : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrobex", "TorveRa");
    private static readonly string FilePath = System.IO.Path.Combine(Root, "monitored-programs.json");
    private static readonly object Sync = new();
    /// <summary>
    /// Taken with a zero timeout, so a pass requested while another is active returns at once
    /// instead of queuing.
    /// </summary>
    private static readonly SemaphoreSlim CheckGate = new(1, 1);
    /// <summary>
    /// Null until the first Load; after that it is the shared list that Save replaces.
    /// </summary>
    private static List<MonitoredProgram>? _items;
    // What the tray started: under Mono a started .exe runs as the runtime (mono-sgen), so the name check below never finds it.
    private static readonly Dictionary<string, Process> Started = new(StringComparer.OrdinalIgnoreCase);
    public static IReadOnlyList<MonitoredProgram> List() { lock (Sync) return Load().Select(Clone).ToList(); }
    public static MonitoredProgram Add(string path, bool enabled)
    {
        // Validation runs before the lock is taken, so bad input throws without touching the list.
        // A path already listed (compared case-insensitively) only has Enabled changed, which
        // keeps its LastStartAttempt and LastError.
        var fullPath = Validate(path); lock (Sync) { var items = Load(); var existing = items.FirstOrDefault(item => item.Path.Equals(fullPath, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) { existing.Enabled = enabled; Save(items); return Clone(existing); }
            var item = new MonitoredProgram { Path = fullPath, Enabled = enabled }; items.Add(item); Save(items); return Clone(item);
        }
    }
    /// <summary>
    /// Compares the path as given, without normalizing it, and saves even when nothing matched.
    /// </summary>
    public static void Remove(string path) { lock (Sync) { var items = Load(); items.RemoveAll(item => item.Path.Equals(path, StringComparison.OrdinalIgnoreCase)); Save(items); } }
    public static async Task EnsureRunningAsync()
    {
        if (!await CheckGate.WaitAsync(0)) return;
        // File and process checks run on the thread pool. Sync stays held for the whole pass, so
        // Add and Remove wait until it ends.
        try { await Task.Run(() => { lock (Sync) { var items = Load(); var due = items.Where(item => item.Enabled && File.Exists(item.Path) && !IsRunning(item.Path)).ToList();
            foreach (var item in due)
            {
                // Set before the start, so a failed attempt still records its time next to
                // LastError.
                item.LastStartAttempt = DateTimeOffset.UtcNow;
                // The working directory is the executable's own folder. An older handle kept for
                // the same path is disposed before the new one replaces it, so one handle is kept
                // per path.
                try { var process = Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(item.Path) }); lock (Started) { if (Started.TryGetValue(item.Path, out var previous)) previous.Dispose(); if (process is not null) Started[item.Path] = process; } item.LastError = null; }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { item.LastError = ex.Message; }
            }
            // The file is rewritten only when at least one start was attempted.
            if (due.Count > 0) Save(items); } }); }
        finally { CheckGate.Release(); }
    }
    /// <summary>
    /// The checks run in a fixed order: a disabled entry reports disabled even if its file is
    /// missing, and a missing file is reported before any process lookup.
    /// </summary>
    public static string GetStatus(MonitoredProgram item) => !item.Enabled ? "Desativado" : !File.Exists(item.Path) ? "Arquivo nao encontrado" : IsRunning(item.Path) ? "Rodando" : "Aguardando inicio";
    private static bool IsRunning(string path)
    {
        var full = Normalize(path);
        // A handle this class started counts only until that process has exited.
        lock (Started) if (Started.TryGetValue(full, out var own) && !own.HasExited) return true;
        // The lookup uses the file name alone, for example C:\App\tool.exe gives "tool". The
        // full-path comparison below then rejects a tool.exe running from another folder.
        foreach (var process in Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(full)))
        {
            // Reading MainModule can throw for processes owned by other users or ones that just
            // ended; those are skipped.
            try { if (process.MainModule?.FileName is { } file && Normalize(file).Equals(full, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or UnauthorizedAccessException) { continue; }
            finally { process.Dispose(); }
        }
        return false;
    }
    private static List<MonitoredProgram> Load()
    {
        if (_items is not null) return _items;
        // Corrupt JSON or a null result becomes an empty list, and a missing file falls through to
        // the empty list below. Other read errors propagate, and _items stays unset.
        try { if (File.Exists(FilePath)) _items = JsonSerializer.Deserialize<List<MonitoredProgram>>(File.ReadAllText(FilePath)) ?? []; }
        catch (JsonException) { _items = []; }
        return _items ??= [];
    }
    private static void Save(List<MonitoredProgram> items)
    {
        // The data is written to a temporary file and then moved over the real one, so an
        // interrupted write leaves the previous file intact. The cache takes the new list only
        // after the move succeeds.
        Directory.CreateDirectory(Root); var tmp = FilePath + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true })); File.Move(tmp, FilePath, true); _items = items;
    }
    private static MonitoredProgram Clone(MonitoredProgram item) => new() { Path = item.Path, Enabled = item.Enabled, LastStartAttempt = item.LastStartAttempt, LastError = item.LastError };
    private static string Validate(string path)
    {
        // Trimming and making the path absolute here means the stored path and later comparisons
        // all use the same form.
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Informe o caminho do programa."); var full = Normalize(path);
        if (!Path.IsPathFullyQualified(full)) throw new ArgumentException("Informe um caminho completo, por exemplo C:\\Gestor\\Gestores\\integracao.exe.");
        if (!full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("O monitoramento aceita executaveis .exe.");
        if (!File.Exists(full)) throw new FileNotFoundException("O executavel escolhido nao foi encontrado.", full); return full;
    }
    private static string Normalize(string path) => System.IO.Path.GetFullPath(path.Trim());
}
