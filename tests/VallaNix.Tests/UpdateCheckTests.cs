/*
 * Runs the real update pipeline against a local HTTP server and asserts on the installed files.
 * The class fixture is created once for the test class. It makes a temporary root, serves its www
 * folder with python3 http.server on a free loopback port, and sets the environment that
 * stubs/bin/systemctl reads. Each test uses its own name for its manifest, zips and install tree,
 * so tests sharing the fixture don't collide. The helpers write a zipped shell script and its
 * SHA-256 into www, publish a JSON manifest pointing at it, then run UpdateWorker.CheckAsync.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace VallaNix.Tests;

// Serves a folder with `python3 -m http.server` (the update-server stand-in) and puts stubs/bin (systemctl) first on PATH.
public sealed class UpdateServerFixture : IDisposable
{
    /// <summary>
    /// The python3 server process; Dispose kills it and waits for it to exit before the temporary
    /// root is deleted.
    /// </summary>
    private readonly Process _server;

    public UpdateServerFixture()
    {
        // Walks up from the test output directory until it finds stubs/bin/systemctl; TrimEnd('/')
        // makes GetDirectoryName return the parent rather than only dropping a trailing slash.
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "bin", "systemctl")))
        {
            repo = Path.GetDirectoryName(repo.TrimEnd('/'))!;
        }

        // Prepending the stub directory makes a plain `systemctl` resolve to the stub first; the
        // ':' separator assumes a Unix PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Root is already set here because property initializers run before the constructor body.
        Environment.SetEnvironmentVariable("SYSTEMCTL_UNIT_DIR", Directory.CreateDirectory(Path.Combine(Root, "units")).FullName);
        Environment.SetEnvironmentVariable("SYSTEMCTL_STATE_DIR", Path.Combine(Root, "state"));
        Directory.CreateDirectory(Www);

        // Binding port 0 lets the OS choose a free port, which is read and released so python can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Redirecting stderr and reading it asynchronously keeps the pipe drained, since
        // http.server logs each request to stderr.
        _server = Process.Start(new ProcessStartInfo("python3", ["-m", "http.server", "--bind", "127.0.0.1", Port.ToString(), "--directory", Www]) { RedirectStandardError = true })!;
        _server.BeginErrorReadLine();
        using var probe = new TcpClient();
        // Tries up to 100 connects with 100 ms sleeps, about 10 seconds, and returns even if the
        // server never answered.
        for (var attempt = 0; attempt < 100 && !probe.Connected; attempt++)
        {
            try { probe.Connect(IPAddress.Loopback, Port); } catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("vallanix-tests-").FullName;
    public string Www => Path.Combine(Root, "www");
    public int Port { get; }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// xUnit injects the one shared fixture through the primary constructor.
/// </summary>
public sealed class UpdateCheckTests(UpdateServerFixture server) : IClassFixture<UpdateServerFixture>
{
    [Fact]
    public async Task Installs_engine_package_keeping_preserved_files()
    {
        // A local appsettings.json is written before the install; PreserveFiles lists it, so the
        // update must keep its content "local".
        var (updater, options) = Updater("engine");
        Directory.CreateDirectory(options.InstallDir);
        File.WriteAllText(Path.Combine(options.InstallDir, "appsettings.json"), "local");
        Publish("engine.json", "2.0.0", Package("engine-2.0.0.zip", "GarrobexEngineV2", "exit 0"), []);

        await updater.CheckAsync(CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(options.InstallDir, "GarrobexEngineV2")));
        Assert.Equal("local", File.ReadAllText(Path.Combine(options.InstallDir, "appsettings.json")));
        Assert.Equal("2.0.0", File.ReadAllText(Path.Combine(options.InstallDir, ".garrobex-version")));
        Assert.Equal("2.0.0", ManifestVersion(options.InstallDir));
    }

    [Fact]
    public async Task Installs_component_with_version_markers()
    {
        var (updater, options) = Updater("component");
        // A null package publishes an empty packages array, so only the component entry is
        // installable.
        Publish("component.json", "2.0.0", null, [Component("MivaNia", "1.0.0", "mivania-1.0.0.zip", "exit 0")]);

        await updater.CheckAsync(CancellationToken.None);

        var installDir = options.Components[0].InstallDir;
        Assert.True(File.Exists(Path.Combine(installDir, "MivaNia.Api")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(installDir, ".garrobex-version")));
        // Both marker files must hold the component version 1.0.0, while last-update-manifest.json
        // holds the manifest version 2.0.0.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(installDir, ".garrobexengine-version")));
        Assert.Equal("2.0.0", ManifestVersion(installDir));
    }

    [Fact]
    public async Task Refuses_package_with_wrong_sha256_and_installs_nothing()
    {
        var (updater, options) = Updater("hash");
        var package = Package("hash-2.0.0.zip", "GarrobexEngineV2", "exit 0");
        // The `with` copy replaces only sha256 with a fixed 64-character string; the zip on the
        // server is unchanged.
        Publish("hash.json", "2.0.0", package with { sha256 = new string('0', 64) }, [Component("MivaNia", "1.0.0", "hash-mivania.zip", "exit 0")]);

        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.CheckAsync(CancellationToken.None));

        // Neither install directory may exist afterwards, including the component's, even though
        // its hash is correct.
        Assert.False(Directory.Exists(options.InstallDir));
        Assert.False(Directory.Exists(options.Components[0].InstallDir));
    }

    [Fact]
    public async Task Rolls_back_component_whose_service_does_not_start()
    {
        var (updater, options) = Updater("rollback");
        // The first check installs 1.0.0 with a script that exits 0. The same manifest is then
        // republished with 1.1.0, whose script exits 1, so its service is expected to fail to
        // start.
        Publish("rollback.json", "2.0.0", null, [Component("MivaNia", "1.0.0", "rollback-1.0.0.zip", "exit 0")]);
        await updater.CheckAsync(CancellationToken.None);
        Publish("rollback.json", "2.0.0", null, [Component("MivaNia", "1.1.0", "rollback-1.1.0.zip", "exit 1")]);

        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.CheckAsync(CancellationToken.None));

        var installDir = options.Components[0].InstallDir;
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(installDir, ".garrobex-version")));
        Assert.Contains("exit 0", File.ReadAllText(Path.Combine(installDir, "MivaNia.Api")));
        // installDir is root/mivania/services/api, so two ".." segments put the state file in
        // root/mivania.
        var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(installDir, "..", "..", MivaNiaUpdateRecovery.StateFileName))).RootElement;
        // Tuple equality checks all three recovery fields in one assertion.
        Assert.Equal(("recovery_required", "2.0.0", "MivaNia"), (state.GetProperty("status").GetString(), state.GetProperty("version").GetString(), state.GetProperty("pendingProducts")[0].GetString()));
    }

    [Fact]
    public async Task Second_check_with_same_versions_installs_nothing()
    {
        var (updater, options) = Updater("same");
        Publish("same.json", "2.0.0", Package("same-2.0.0.zip", "GarrobexEngineV2", "exit 0"), [Component("MivaNia", "1.0.0", "same-mivania.zip", "exit 0")]);
        await updater.CheckAsync(CancellationToken.None);
        // The sentinels are in no package, so they survive only if the second check leaves both
        // install directories alone.
        var sentinels = new[] { options.InstallDir, options.Components[0].InstallDir }.Select(dir => Path.Combine(dir, "sentinel")).ToArray();
        foreach (var sentinel in sentinels)
        {
            File.WriteAllText(sentinel, "kept");
        }

        await updater.CheckAsync(CancellationToken.None);

        Assert.All(sentinels, sentinel => Assert.True(File.Exists(sentinel)));
    }

    /// <summary>
    /// Builds an UpdateWorker wired from real components, with every path under server.Root/name.
    /// RequireHttps is false because the fixture serves plain http.
    /// </summary>
    private (UpdateWorker Updater, UpdaterOptions Options) Updater(string name)
    {
        var root = Path.Combine(server.Root, name);
        var options = new UpdaterOptions
        {
            ManifestUrl = $"http://127.0.0.1:{server.Port}/{name}.json",
            RequireHttps = false,
            CacheDir = Path.Combine(root, "cache"),
            BackupDir = Path.Combine(root, "backup"),
            InstallDir = Path.Combine(root, "engine"),
            CoreInstallDir = Path.Combine(root, "core"),
            ServiceName = name + "-engine",
            PreserveFiles = ["appsettings.json"],
            Components = [new() { Product = "MivaNia", InstallDir = Path.Combine(root, "mivania", "services", "api"), ServiceName = name + "-mivania", ExpectedExecutable = "MivaNia.Api" }]
        };
        // The unit files are written before any install and point at where the executables will
        // land.
        WriteUnit(options.ServiceName, Path.Combine(options.InstallDir, "GarrobexEngineV2"));
        WriteUnit(options.Components[0].ServiceName!, Path.Combine(options.Components[0].InstallDir, "MivaNia.Api"));

        // One HttpClient is shared by the manifest client and the telemetry client.
        var http = new HttpClient();
        var services = new ServiceControl(options, NullLogger<ServiceControl>.Instance);
        var installer = new FileSystemUpdateInstaller(options, services, new UpdateTelemetryClient(http, options, NullLogger<UpdateTelemetryClient>.Instance), NullLogger<FileSystemUpdateInstaller>.Instance);
        var updater = new UpdateWorker(new ManifestClient(http, options, NullLogger<ManifestClient>.Instance), installer, new TunnelUpdater(services, NullLogger<TunnelUpdater>.Instance), options, NullLogger<UpdateWorker>.Instance);
        return (updater, options);
    }

    // The services are already registered: the unit's ExecStart is the installed executable.
    private static void WriteUnit(string serviceName, string executable)
    {
        // The unit goes into SYSTEMCTL_UNIT_DIR, the directory the fixture gave the stub
        // systemctl.
        File.WriteAllText(
            Path.Combine(Environment.GetEnvironmentVariable("SYSTEMCTL_UNIT_DIR")!, serviceName + ".service"),
            $"[Service]\nWorkingDirectory={Path.GetDirectoryName(executable)}\nExecStart={executable}\n");
    }

    private PackageEntry Package(string zipName, string executable, string script)
    {
        // The runtime field comes from RuntimeId.Current(), and the url field is the bare zip
        // name, which is served from the same www folder as the manifest.
        return new PackageEntry(RuntimeId.Current(), zipName, Zip(zipName, executable, script));
    }

    private ComponentEntry Component(string product, string version, string zipName, string script)
    {
        // The executable is named product + ".Api"; for "MivaNia" that is "MivaNia.Api", the
        // ExpectedExecutable in the options.
        return new ComponentEntry(product, version, RuntimeId.Current(), zipName, Zip(zipName, product + ".Api", script));
    }

    private string Zip(string zipName, string executable, string script)
    {
        // Each zip name gets its own payload folder, and CreateFromDirectory throws if the zip
        // already exists, so every call in a test run needs a distinct zipName.
        var payload = Directory.CreateDirectory(Path.Combine(server.Root, "payloads", zipName)).FullName;
        var path = Path.Combine(payload, executable);
        File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
        // Owner read/write/execute is set so the script can be run as a program once installed.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var zip = Path.Combine(server.Www, zipName);
        // By default CreateFromDirectory stores the folder's contents, not the folder itself, so
        // the executable sits at the zip root.
        ZipFile.CreateFromDirectory(payload, zip);
        // Returns the uppercase hex SHA-256 of the zip bytes, which goes into the manifest's
        // sha256 field.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
    }

    private void Publish(string manifestName, string version, PackageEntry? package, ComponentEntry[] components)
    {
        // The anonymous object serializes with these lowercase names; a null package becomes an
        // empty packages array.
        var manifest = new { version, packages = package is null ? [] : new[] { package }, components };
        File.WriteAllText(Path.Combine(server.Www, manifestName), JsonSerializer.Serialize(manifest));
    }

    private static string? ManifestVersion(string installDir)
    {
        // The installer writes last-update-manifest.json, which uses "Version" with a capital V,
        // unlike the lowercase names published here.
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(installDir, "last-update-manifest.json")));
        return document.RootElement.GetProperty("Version").GetString();
    }

    /// <summary>
    /// Lowercase parameter names make System.Text.Json write these exact names.
    /// </summary>
    private sealed record PackageEntry(string runtime, string url, string sha256);

    private sealed record ComponentEntry(string product, string version, string runtime, string url, string sha256);
}
