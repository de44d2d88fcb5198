/*
 * Integration tests for TorveRa's DiagnosticsReader, ServiceMonitor and MonitorStore, run through
 * environment variables and the data folder. Tests that need the database first save a connection
 * file built from the GESTORES_* environment variables. Tests that need One start a Python server
 * from the repository's stubs folder and set TORVERA_ONE_URL to it. Parallel runs are disabled for
 * the whole assembly because every test shares process-wide environment variables and the same
 * folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorveRa.Tests;

// TorveRa keeps its files in TORVERA_DATA_DIR (MonitorStore.Root, read once per process): each test starts from
// an empty folder. The constructor names no TorveRa type, so Mono initialises none before the setting is made.
// The database is the Gestores stand-in (stubs/gestores/up.sh), One the stand-in in stubs/one.
public sealed class TorveRaTests : IDisposable
{
    /// <summary>
    /// Found by walking up from the test binaries.
    /// </summary>
    private static readonly string Repo = FindRepo();
    /// <summary>
    /// Keyed by process id, so every test in a run reuses the same path.
    /// </summary>
    private static readonly string DataDir = Path.Combine(Path.GetTempPath(), "torvera-tests-" + Process.GetCurrentProcess().Id);

    public TorveRaTests()
    {
        Environment.SetEnvironmentVariable("TORVERA_DATA_DIR", DataDir);
        // Names a file in the folder that no test writes.
        Environment.SetEnvironmentVariable("TORVERA_GESTORES_XML", Path.Combine(DataDir, "no-conexao.xml"));
        // Deleting and recreating the folder gives each test an empty one, even after an earlier
        // run failed.
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        Directory.CreateDirectory(DataDir);
    }

    public void Dispose()
    {
        // Clears the URL that StartOne sets, so the next test starts without it.
        Environment.SetEnvironmentVariable("TORVERA_ONE_URL", null);
        Directory.Delete(DataDir, true);
    }

    [Fact]
    public async Task SaveGestoresConfigFromFile_SavesGoodFile_AndRefusesBadOne()
    {
        var noUser = Path.Combine(DataDir, "no-user.xml");
        File.WriteAllText(noUser, "<DATAPACKET><ROWDATA><ROW NOM_SVR=\"outro\" NUM_POR=\"5432\" NOM_DB=\"x\" /></ROWDATA></DATAPACKET>");
        // A row without a user is refused with code 1 and writes no gestores-connection.json.
        Assert.Equal(1, await DiagnosticsReader.SaveGestoresConnectionFromFileAsync(noUser));
        Assert.False(File.Exists(Path.Combine(DataDir, "gestores-connection.json")));

        // The full file saves with code 0. The read-back reports that a password is stored but
        // returns it empty.
        Assert.Equal(0, await SaveStandInConnectionAsync());
        var saved = DiagnosticsReader.GetGestoresConnectionSettings();
        Assert.Equal((Env("GESTORES_HOST", "127.0.0.1"), Env("GESTORES_DB", "gestores"), Env("GESTORES_USER", "garrobex"), true, ""),
            (saved.Host, saved.Database, saved.Username, saved.HasPassword, saved.Password));

        var bad = Path.Combine(DataDir, "bad.xml");
        File.WriteAllText(bad, "<DATAPACKET><ROWDATA><ROW NOM_SVR=\"outro\" NOM_DB=\"x\" /></ROWDATA></DATAPACKET>");
        // A row without a port and a path that does not exist are both refused, and the saved
        // settings stay as they were.
        Assert.Equal(1, await DiagnosticsReader.SaveGestoresConnectionFromFileAsync(bad));
        Assert.Equal(1, await DiagnosticsReader.SaveGestoresConnectionFromFileAsync(bad + ".missing"));
        Assert.Equal(saved, DiagnosticsReader.GetGestoresConnectionSettings());
    }

    [Fact]
    public async Task ReadAsync_ListsActiveGestoresBranches_AndMixFiscalToken()
    {
        await SaveStandInConnectionAsync();
        var snapshot = await DiagnosticsReader.ReadAsync();

        Assert.Null(snapshot.CompanyRead.ErrorMessage);
        var company = Assert.Single(snapshot.Companies);
        // Only the one active branch is listed.
        Assert.Equal(new CompanyStatusInfo("1", "Mercado Centro", "12345678000195", true, false), company);
        Assert.True(snapshot.MixFiscalToken.IsConfigured);
        // The fresh folder holds no activation token.
        Assert.False(snapshot.OneToken.IsConfigured);
    }

    [Fact]
    public async Task SaveGestoresConnection_KeepsStoredPassword_WhenLeftBlank()
    {
        await SaveStandInConnectionAsync();
        var current = DiagnosticsReader.GetGestoresConnectionSettings();
        // The read-back settings have an empty password, and KeepExistingPassword keeps the stored
        // one, so reading still works.
        await DiagnosticsReader.SaveGestoresConnectionAsync(current with { KeepExistingPassword = true });
        Assert.Null((await DiagnosticsReader.ReadAsync()).CompanyRead.ErrorMessage);

        // Port 1 makes the read fail while the connection still counts as configured.
        await DiagnosticsReader.SaveGestoresConnectionAsync(current with { Port = 1, KeepExistingPassword = true });
        var failed = await DiagnosticsReader.ReadAsync();
        Assert.True(failed.CompanyRead.HasGestoresConnection);
        Assert.NotNull(failed.CompanyRead.ErrorMessage);
        Assert.False(failed.CompanySummary.IsOk);
    }

    [Fact]
    public async Task SaveOneActivationToken_StoresActivation_AndShowsCompanyMismatches()
    {
        await SaveStandInConnectionAsync();
        using var one = StartOne();
        // Saved while the One server runs and TORVERA_ONE_URL points at it.
        await DiagnosticsReader.SaveOneActivationTokenAsync("ATV-MERCADO-EXEMPLO-101");
        var snapshot = await DiagnosticsReader.ReadAsync();

        Assert.True(snapshot.OneToken.IsOk);
        // The second CNPJ is authorized but not active in the branch database, which makes the
        // summary "Divergencias".
        Assert.Equal(new[] { ("12345678000195", true, true), ("98765432000198", false, true) },
            snapshot.Companies.Select(c => (c.Cnpj, c.IsActiveInGestores, c.IsAuthorizedInOne)));
        Assert.Equal("Divergencias", snapshot.CompanySummary.Status);

        // An unknown token throws and leaves the earlier activation in place.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => DiagnosticsReader.SaveOneActivationTokenAsync("ATV-DESCONHECIDO"));
        Assert.Contains("invalido", refused.Message);
        Assert.True((await DiagnosticsReader.ReadAsync()).OneToken.IsOk);
    }

    [Fact]
    public async Task Tokens_WithoutGestoresConnection_AskForIt()
    {
        using var one = StartOne();
        // With no saved connection, both token saves throw the connection-required exception.
        await Assert.ThrowsAsync<GestoresConnectionRequiredException>(() => DiagnosticsReader.SaveOneActivationTokenAsync("ATV-MERCADO-EXEMPLO-101"));
        await Assert.ThrowsAsync<GestoresConnectionRequiredException>(() => DiagnosticsReader.SaveMixFiscalTokenAsync("token"));
        var snapshot = await DiagnosticsReader.ReadAsync();
        Assert.False(snapshot.CompanyRead.HasGestoresConnection);
        Assert.Equal("Nao configurado", snapshot.CompanySummary.Status);
    }

    [Fact]
    public async Task SaveMixFiscalToken_WritesTheActiveBranchesTokenColumn()
    {
        await SaveStandInConnectionAsync();
        using var db = new NpgsqlConnection($"Host={Env("GESTORES_HOST", "127.0.0.1")};Port={Env("GESTORES_PORT", "5432")};Database={Env("GESTORES_DB", "gestores")};Username={Env("GESTORES_USER", "garrobex")};Password={Env("GESTORES_PASSWORD", "garrobex")}");
        db.Open();
        using var read = new NpgsqlCommand("select token_mix_fiscal from tab_configuracao where cod_filial = 1", db);
        // The original token is read first so the finally can put it back.
        var original = (string)read.ExecuteScalar()!;
        try
        {
            // The seeded token padded with blanks: the column shows the write, while readers that trim it
            // (MivaNia's token capture, which may run at the same time) still see the same token.
            await DiagnosticsReader.SaveMixFiscalTokenAsync(" " + original + " ");
            Assert.Equal(" " + original + " ", read.ExecuteScalar());
        }
        finally
        {
            // Restores the original value even if the assertion fails.
            using var restore = new NpgsqlCommand("update tab_configuracao set token_mix_fiscal = @token where cod_filial = 1", db);
            restore.Parameters.AddWithValue("token", original);
            restore.ExecuteNonQuery();
        }
    }

    [Fact]
    public async Task Services_WithoutWindowsServiceManager_ShowAsNotInstalled()
    {
        var quick = await DiagnosticsReader.ReadQuickAsync();
        // Six services are listed on any platform. The remaining checks run only off Windows.
        Assert.Equal(6, quick.Services.Count);
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) return;
        Assert.All(quick.Services, service => Assert.False(service.Installed));

        // After EnsureRunningAsync, the uninstalled services still report "Nao instalado".
        await ServiceMonitor.EnsureRunningAsync();
        Assert.All(ServiceMonitor.List(), service => Assert.Equal("Nao instalado", service.Status));
    }

    [Fact]
    public async Task MonitorStore_StartsEnabledProgram_AndRecordsTheAttempt()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) return;
        var started = Path.Combine(DataDir, "started.txt");
        var program = Path.Combine(DataDir, "integracao.exe");
        // The script appends a line to started.txt and then sleeps 5 seconds, so it is still
        // running for the status and second-start checks.
        File.WriteAllText(program, $"#!/bin/sh\necho started >> '{started}'\nsleep 5\n");
        // Marking the script executable lets it be started directly.
        Process.Start("chmod", $"+x '{program}'")!.WaitForExit();
        try
        {
            MonitorStore.Add(program, enabled: true);
            await MonitorStore.EnsureRunningAsync();
            var item = Assert.Single(MonitorStore.List(), p => p.Path == program);
            Assert.NotNull(item.LastStartAttempt);
            Assert.Null(item.LastError);
            // Waits up to 50 times 100 ms for the script's first line.
            for (var i = 0; i < 50 && !File.Exists(started); i++) await Task.Delay(100);
            Assert.True(File.Exists(started));
            Assert.Equal("Rodando", MonitorStore.GetStatus(item));
            // A second call while the program runs starts no other copy, so started.txt keeps one
            // line.
            await MonitorStore.EnsureRunningAsync();
            Assert.Single(File.ReadAllLines(started));

            // Adding the same path with enabled false updates that entry rather than adding a
            // second one.
            MonitorStore.Add(program, enabled: false);
            Assert.Equal("Desativado", MonitorStore.GetStatus(MonitorStore.List().Single(p => p.Path == program)));
            Assert.Throws<FileNotFoundException>(() => MonitorStore.Add(program + ".missing.exe", true));
        }
        finally
        {
            // Removed in finally so the entry does not outlive the test. Dispose deletes the
            // folder itself.
            MonitorStore.Remove(program);
        }
    }

    private static Task<int> SaveStandInConnectionAsync()
    {
        var file = Path.Combine(DataDir, "conexao.xml");
        // Unlike the refused files, this row carries a user, a password and FLG_DEF. The save's
        // exit code is returned.
        File.WriteAllText(file, $"<DATAPACKET><ROWDATA><ROW NOM_SVR=\"{Env("GESTORES_HOST", "127.0.0.1")}\" NUM_POR=\"{Env("GESTORES_PORT", "5432")}\" NOM_DB=\"{Env("GESTORES_DB", "gestores")}\" NOM_USU=\"{Env("GESTORES_USER", "garrobex")}\" SENHA=\"{Env("GESTORES_PASSWORD", "garrobex")}\" FLG_DEF=\"S\" /></ROWDATA></DATAPACKET>");
        return DiagnosticsReader.SaveGestoresConnectionFromFileAsync(file);
    }

    /// <summary>
    /// An unset or empty variable falls back to the default.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

    private static IDisposable StartOne()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The free port comes from binding port 0 and releasing it. Standard output is redirected
        // so the next line can wait for the server's first output.
        var server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Repo, "stubs", "one", "server.py")}\" --port {port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        server.StandardOutput.ReadLine();
        // Set only after the server has printed a line. The test's Dispose clears it.
        Environment.SetEnvironmentVariable("TORVERA_ONE_URL", $"http://127.0.0.1:{port}");
        return new OneServer(server);
    }

    private static string FindRepo()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "one", "server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
        return dir;
    }

    /// <summary>
    /// Kills and disposes the server process when the test's using block ends.
    /// </summary>
    private sealed class OneServer(Process process) : IDisposable
    {
        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
