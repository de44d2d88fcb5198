/*
 * Hosts an HttpListener on a free loopback port that answers the CORE routes, launches the python
 * server under stubs/remote-engine pointed at that listener, and wires the migration catalog,
 * preview-job and preview-result services to both. The engine calls back into the listener: a
 * preview-result callback is recorded in Callbacks and then passed to PreviewResults, which writes
 * to Store, while any other path is echoed back as JSON. One and Store come from property
 * initializers, so they exist before the constructor body runs. Dispose stops the engine process,
 * then the listener, then One.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Core.Application.Abstractions;
using Core.Application.Migration;
using Core.Application.One;
using Core.Domain.Migration;
using Core.Domain.Settings;
using Core.Infrastructure.Imports;
using Core.Infrastructure.One;
using Core.Infrastructure.RemoteEngine;

namespace Core.Application.Tests;

/// <summary>
/// One and RemoteEngine stand-ins, and a CORE host on a loopback port with the routes the store side calls:
/// the preview callback (answered by DatabaseImportPreviewResultService, as Program.cs does) and a local endpoint.
/// </summary>
public sealed class MigrationFixture : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; they are used both to read
    /// callback bodies and to write every answer.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _core = new();
    private readonly Process _remoteEngine;

    /// <summary>
    /// The property initializers for One and Store run before this body, which is why One.Settings
    /// can be copied below.
    /// </summary>
    public MigrationFixture()
    {
        var corePort = FreePort();
        _core.Prefixes.Add($"http://127.0.0.1:{corePort}/");
        _core.Start();
        // The listener is started before the python process is given its URL, so the first request
        // it sends finds something listening; the serve loop is not awaited.
        _ = Task.Run(ServeAsync);

        var enginePort = FreePort();
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until the solution file appears, so the script
        // paths resolve wherever the build puts the binaries.
        while (!File.Exists(Path.Combine(root.FullName, "Enterprise.slnx")))
        {
            root = root.Parent!;
        }

        var start = new ProcessStartInfo("python3") { UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(root.FullName, "stubs/remote-engine/server.py"), "--port", enginePort.ToString(),
                     "--core-url", $"http://127.0.0.1:{corePort}", "--legacy-data", Path.Combine(root.FullName, "stubs/remote-engine/legacy.json") })
        {
            start.ArgumentList.Add(arg);
        }

        _remoteEngine = Process.Start(start)!;
        // Waits at most 100 × 100 ms, about 10 s, for the engine port to accept a connection;
        // after that the constructor carries on without error.
        for (var i = 0; i < 100 && !CanConnect(enginePort); i++)
        {
            Thread.Sleep(100);
        }

        // The record with-expression copies One's settings and replaces only RemoteEngine, so the
        // One base URL stays the one OneStandIn picked.
        var settings = new FixedSettings(One.Settings with { RemoteEngine = new RemoteEngineSettings { BaseUrl = $"http://127.0.0.1:{enginePort}" } });
        var oneClient = new OneCoreClient(new HttpClient());
        // The same OneCoreClient serves Catalog and PreviewResults, and both read the same fixed
        // settings.
        Catalog = new MigrationCatalogService(oneClient, new RemoteEngineJobClient(new HttpClient()), settings, new SqlSelectOnlyValidator());
        PreviewJobs = new DatabaseImportPreviewJobService(Catalog);
        PreviewResults = new DatabaseImportPreviewResultService(oneClient, settings, Store);
    }

    public OneStandIn One { get; } = new();

    /// <summary>
    /// A fresh GUID folder per fixture keeps batches from earlier runs out of the duplicate checks.
    /// </summary>
    public FileImportBatchStore Store { get; } = new(Path.Combine(Path.GetTempPath(), "core-app-tests", Guid.NewGuid().ToString("N"), "import-batches.json"));

    public MigrationCatalogService Catalog { get; }

    public DatabaseImportPreviewJobService PreviewJobs { get; }

    public DatabaseImportPreviewResultService PreviewResults { get; }

    /// <summary>The callbacks the store side posted, by job id: the bearer it sent and the body.</summary>
    public ConcurrentDictionary<string, (string Ticket, DatabaseImportPreviewJobCallbackRequest Request)> Callbacks { get; } = new();

    /// <summary>The signed-in staff user (business group 1) as the CORE routes see it.</summary>
    public async Task<(string Token, CoreWriteUser User)> StaffAsync()
    {
        var token = await One.TokenAsync("suporte@garrobex.example", "suporte-123");
        var authorization = await One.Authorization(1).AuthorizeCoreAccessAsync(token, "core:migration:catalog", CancellationToken.None);
        return (token, authorization.User);
    }

    private async Task ServeAsync()
    {
        // Each request is handed to its own task, so a slow callback does not hold up the next
        // accept; an HttpListenerException ends the loop.
        while (_core.IsListening)
        {
            try
            {
                var context = await _core.GetContextAsync();
                _ = Task.Run(() => AnswerAsync(context));
            }
            catch (HttpListenerException)
            {
                return;
            }
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        // The pattern takes exactly one path segment as the job id:
        // "/api/migration/database/preview-jobs/abc/result" yields "abc", while
        // ".../abc/def/result" does not match and falls through to the echo answer.
        var callback = Regex.Match(context.Request.Url!.AbsolutePath, "^/api/migration/database/preview-jobs/([^/]+)/result$");
        // The default answer for every other route: the parsed request body under "received" and
        // the X-Core-Remote-Job header under "remoteJob".
        object answer = new { received = JsonDocument.Parse(body).RootElement, remoteJob = context.Request.Headers["X-Core-Remote-Job"] };
        if (callback.Success)
        {
            // Strips the seven-character "Bearer " prefix to get the ticket.
            var ticket = context.Request.Headers["Authorization"]!["Bearer ".Length..];
            var request = JsonSerializer.Deserialize<DatabaseImportPreviewJobCallbackRequest>(body, Web)!;
            // Recorded before AcceptPreviewResultAsync runs, so once a batch for this job is in
            // Store, its callback is already here for replay.
            Callbacks[callback.Groups[1].Value] = (ticket, request);
            var result = await PreviewResults.AcceptPreviewResultAsync(ticket, callback.Groups[1].Value, request, CancellationToken.None);
            // A refused result answers 400, and in both cases the result replaces the echo as the
            // body.
            context.Response.StatusCode = result.Accepted ? 200 : 400;
            answer = result;
        }

        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer, Web));
        context.Response.Close();
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port; the listener is stopped so the caller can
    /// bind that port itself.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static bool CanConnect(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// The engine process is killed and waited on before the listener closes; One.Dispose then
    /// shuts down its own server.
    /// </summary>
    public void Dispose()
    {
        _remoteEngine.Kill();
        _remoteEngine.WaitForExit();
        _remoteEngine.Dispose();
        _core.Close();
        One.Dispose();
    }

    /// <summary>
    /// Returns the same settings from both getters; SaveAsync hands back the value without keeping
    /// it, so later reads still see the constructor's settings.
    /// </summary>
    private sealed class FixedSettings(CoreSettings settings) : ICoreSettingsStore
    {
        public Task<CoreSettings> GetCoreAsync(CancellationToken cancellationToken) => Task.FromResult(settings);

        public Task<CoreSettings> GetAsync(CancellationToken cancellationToken) => Task.FromResult(settings);

        public Task<CoreSettings> SaveAsync(CoreSettings value, CancellationToken cancellationToken) => Task.FromResult(value);
    }
}
