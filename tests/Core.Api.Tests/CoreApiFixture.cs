/*
 * Starts the Python servers under stubs, the built MivaNia.Api and the built Core.Api as child
 * processes, each on its own free loopback port, and blocks until each one accepts TCP. The
 * process order matters: ports are all taken first so the Remote Engine server can be told Core's
 * URL before Core runs, and MivaNia starts before Core because Core gets its URL. The fixture
 * writes a connection XML and a settings.json into a per-instance temp folder that the processes
 * read. It then hands out HTTP clients, signs users in by reading 2FA codes from the One server's
 * outbox file, and on disposal kills every process and deletes the folder. Parallel test runs are
 * disabled for the assembly because all tests share these processes and the Gestores database.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Api.Tests;

/// <summary>
/// The built Core.Api on a loopback port, as a user starts it, with the One, MixFiscal and RemoteEngine
/// stand-ins (stubs/) and the built MivaNia.Api over the Gestores stand-in database (stubs/gestores/up.sh).
/// </summary>
public sealed class CoreApiFixture : IDisposable
{
    /// <summary>
    /// Every process started, including the extra HTTPS Core.Api, so that Dispose can stop them
    /// all.
    /// </summary>
    private readonly List<Process> _processes = [];
    /// <summary>
    /// A fresh GUID folder per fixture keeps outbox, config and data files of separate runs apart.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "core-api-tests", Guid.NewGuid().ToString("N"));
    private readonly string _coreDll;
    /// <summary>
    /// Staff access token, filled on the first StaffAsync call and reused afterwards.
    /// </summary>
    private string? _staff;

    public CoreApiFixture()
    {
        Directory.CreateDirectory(_dir);
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries to the folder holding the solution file. If no ancestor
        // holds it, Parent becomes null and the loop throws.
        while (!File.Exists(Path.Combine(root.FullName, "Enterprise.slnx")))
        {
            root = root.Parent!;
        }

        // Takes the build configuration from the output path, e.g. ".../bin/Debug/net10.0/" trims
        // to ".../bin/Debug/net10.0", whose parent folder name is "Debug". The same name locates
        // the MivaNia and Core DLLs.
        var config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)))!;
        // All five ports are reserved before any process starts, because the Remote Engine server
        // needs Core's port in its arguments.
        int one = FreePort(), mixFiscal = FreePort(), remote = FreePort(), mivaNia = FreePort(), core = FreePort();
        var stubs = Path.Combine(root.FullName, "stubs");
        // The One server appends each 2FA message it sends to this JSON-lines outbox, which
        // CodeFor reads back.
        Start(one, "python3", [Path.Combine(stubs, "one", "server.py"), "--port", $"{one}", "--outbox", Path.Combine(_dir, "2fa.jsonl")]);
        Start(mixFiscal, "python3", [Path.Combine(stubs, "mixfiscal", "server.py"), "--port", $"{mixFiscal}"]);
        // Core is not running yet; Start only waits for this server's own port, so the Core URL is
        // used later, when jobs are posted back.
        Start(remote, "python3", [Path.Combine(stubs, "remote-engine", "server.py"), "--port", $"{remote}", "--core-url", $"http://127.0.0.1:{core}", "--legacy-data", Path.Combine(stubs, "remote-engine", "legacy.json")]);

        var conexao = Path.Combine(_dir, "conexao.xml");
        // The same connection file feeds MivaNia and Core's gestores settings. GESTORES_*
        // variables override the defaults, and an empty variable counts as unset.
        File.WriteAllText(conexao, $"""<DATAPACKET><ROWDATA><ROW NOM_SVR="{Env("GESTORES_HOST", "127.0.0.1")}" NUM_POR="{Env("GESTORES_PORT", "5432")}" NOM_DB="{Env("GESTORES_DB", "gestores")}" NOM_USU="{Env("GESTORES_USER", "garrobex")}" SENHA="{Env("GESTORES_PASSWORD", "garrobex")}" FLG_DEF="S" /></ROWDATA></DATAPACKET>""");
        // Runs the MivaNia build output, so the solution must be built in the same configuration
        // before the tests run.
        Start(mivaNia, "dotnet", [Path.Combine(root.FullName, "005_MivaNiaApi", "bin", config, "net10.0", "MivaNia.Api.dll"), "--urls", $"http://127.0.0.1:{mivaNia}",
            $"--Gestores:ConnectionXmlPath={conexao}", $"--Gestores:User={Env("GESTORES_USER", "garrobex")}", $"--Gestores:Password={Env("GESTORES_PASSWORD", "garrobex")}"]);

        var data = Path.Combine(_dir, "data");
        Directory.CreateDirectory(data);
        // Written into the folder that CORE_DATA_DIR points Core at. The MixFiscal token written
        // here is the value the settings test later expects back.
        File.WriteAllText(Path.Combine(data, "settings.json"), JsonSerializer.Serialize(new
        {
            mixFiscal = new { baseUrl = $"http://127.0.0.1:{mixFiscal}", token = "mixfiscal-local-token" },
            gestores = new { connectionXmlPath = conexao, branch = 1, cadastroBranch = 1 },
            one = new { baseUrl = $"http://127.0.0.1:{one}" },
            remoteEngine = new { baseUrl = $"http://127.0.0.1:{remote}" }
        }));
        _coreDll = Path.Combine(root.FullName, "003_Api", "bin", config, "net10.0", "Core.Api.dll");
        // Core starts last, pointed at its data folder and MivaNia's URL, with a fixed local
        // control key for MivaNia.
        Start(core, "dotnet", [_coreDll, "--urls", $"http://127.0.0.1:{core}"], new()
        {
            ["CORE_DATA_DIR"] = data,
            ["CORE_MIVANIA_URL"] = $"http://127.0.0.1:{mivaNia}",
            ["MIVANIA_LOCAL_CONTROL_KEY"] = "core-api-tests"
        });
        // Carries no Authorization header, so it reaches Core only as an anonymous caller.
        Anonymous = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{core}") };
    }

    public HttpClient Anonymous { get; }

    /// <summary>
    /// Another Core.Api started without --urls, as outside Development, so it serves HTTPS with the certificate it
    /// creates in that folder; the client trusts that certificate.
    /// </summary>
    public HttpClient StartWithAutomaticHttps(string certificateDirectory)
    {
        var port = FreePort();
        // Omits --urls and sets CORE_HTTPS_PORT, with its own data folder so it does not touch the
        // main instance's data. The process joins _processes, so Dispose stops it too.
        Start(port, "dotnet", [_coreDll, $"--Core:AutomaticHttps:CertificateDirectory={certificateDirectory}"],
            new() { ["CORE_HTTPS_PORT"] = $"{port}", ["CORE_DATA_DIR"] = Path.Combine(_dir, "https-data") });
        // The handler accepts whatever certificate the server presents, so the self-created one
        // needs no trust store entry.
        return new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { BaseAddress = new Uri($"https://127.0.0.1:{port}") };
    }

    public static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

    /// <summary>
    /// The same path handed to the One server as --outbox.
    /// </summary>
    public string Outbox => Path.Combine(_dir, "2fa.jsonl");

    /// <summary>A client with the user's One token and business group 1 in its headers.</summary>
    public HttpClient As(string token)
    {
        // A new client on each call, sharing Core's base address, with a one-minute timeout for
        // slow job round trips.
        var client = new HttpClient { BaseAddress = Anonymous.BaseAddress, Timeout = TimeSpan.FromMinutes(1) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Core selects the tenant from this header on every request; the login test shows that
        // dropping it yields 403.
        client.DefaultRequestHeaders.Add("X-One-Business-Group-Id", "1");
        return client;
    }

    /// <summary>
    /// Only the first call signs in; later calls wrap the cached token in a new client.
    /// </summary>
    public async Task<HttpClient> StaffAsync() => As(_staff ??= await TokenAsync("suporte@garrobex.example", "suporte-123"));

    /// <summary>Signs in through Core.Api, answering the 2FA challenge with the code in the One stand-in's outbox.</summary>
    public async Task<string> TokenAsync(string email, string password)
    {
        // The login body nests its data under "response"; a refused login has no such property,
        // and GetProperty throws.
        var login = await (await Anonymous.PostAsJsonAsync("/api/one/login", new { email, password })).Content.ReadFromJsonAsync<JsonElement>();
        var response = login.GetProperty("response");
        // Accounts without 2FA return accessToken directly in the login response and skip the
        // verify call.
        if (response.GetProperty("requiresTwoFactor").GetBoolean())
        {
            var challenge = response.GetProperty("challengeId").GetString()!;
            var verify = await Anonymous.PostAsJsonAsync($"/api/one/2fa/challenges/{challenge}/verify", new { code = CodeFor(challenge) });
            response = (await verify.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("response");
        }

        return response.GetProperty("accessToken").GetString()!;
    }

    /// <summary>
    /// Parses each outbox line and takes the last message for the challenge, so a resent code wins
    /// over earlier ones. Last throws if no line matches, and ReadLines throws if the outbox was
    /// never written.
    /// </summary>
    public string CodeFor(string challengeId)
        => File.ReadLines(Outbox).Select(line => JsonDocument.Parse(line).RootElement)
            .Last(sent => sent.GetProperty("challengeId").GetString() == challengeId).GetProperty("code").GetString()!;

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            // Kill(true) also ends child processes that dotnet or python may have spawned. Waiting
            // for exit before the folder is deleted keeps the processes from holding files in it.
            process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }

        Directory.Delete(_dir, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port; Stop releases it so the child process can bind
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private void Start(int port, string program, string[] args, Dictionary<string, string>? env = null)
    {
        // The working directory is the folder of the first argument: the script's folder for
        // Python, the DLL's folder for dotnet.
        var start = new ProcessStartInfo(program) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(args[0])! };
        // ArgumentList passes each argument as is, so paths with spaces need no quoting.
        args.ToList().ForEach(start.ArgumentList.Add);
        // Warning-level logging keeps child output quiet. Caller-supplied variables are applied
        // after it, so they can override it.
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        foreach (var (name, value) in env ?? [])
        {
            start.Environment[name] = value;
        }

        var process = Process.Start(start)!;
        _processes.Add(process);
        // Polls about every 100 ms, up to 600 times (about a minute), ending early if the process
        // exits. The first successful TCP connect counts as ready.
        for (var i = 0; i < 600 && !process.HasExited; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        // Reached when the process exits or never listens in time; the process is already in
        // _processes, so Dispose still stops it.
        throw new InvalidOperationException($"{args[0]} did not start on port {port}.");
    }
}
