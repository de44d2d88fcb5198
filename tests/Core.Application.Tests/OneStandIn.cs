/*
 * Launches the python One server on a free loopback port with a per-instance outbox file, and
 * exposes CoreSettings pointing at it, plus factories for the access and authorization services.
 * TokenAsync completes a login by reading, through CodeFor, the two-factor code the server wrote
 * to the outbox, so tests get a token without any user input. Dispose kills the process and
 * deletes the outbox.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Application.One;
using Core.Domain.One;
using Core.Domain.Settings;
using Core.Infrastructure.One;

namespace Core.Application.Tests;

/// <summary>Runs stubs/one/server.py on a free loopback port; its 2FA codes go to an outbox file.</summary>
public sealed class OneStandIn : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// A GUID in the name keeps each instance's outbox separate.
    /// </summary>
    private readonly string _outbox = Path.Combine(Path.GetTempPath(), $"one-outbox-{Guid.NewGuid():N}.jsonl");

    public OneStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS pick a free port; the listener is released before the server binds
        // it.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Settings = new CoreSettings { One = new OneSettings { BaseUrl = $"http://127.0.0.1:{port}" } };

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Enterprise.slnx")))
        {
            dir = dir.Parent!;
        }

        var start = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(dir.FullName, "stubs", "one", "server.py"), "--port", port.ToString(), "--outbox", _outbox })
        {
            start.ArgumentList.Add(arg);
        }

        _process = Process.Start(start)!;
        // Reads one line from the server's standard output, so the constructor blocks until the
        // script prints it.
        _process.StandardOutput.ReadLine();
    }

    public CoreSettings Settings { get; }

    /// <summary>
    /// Each call makes a new HttpClient and service; a null businessGroupId leaves BusinessGroupId
    /// unset in the context request.
    /// </summary>
    public CoreOneAccessService Access(int? businessGroupId = null)
        => new(new OneCoreClient(new HttpClient()), new FixedSettings(Settings), new OneContextRequest { BusinessGroupId = businessGroupId });

    public CoreWriteAuthorizationService Authorization(int? businessGroupId = null)
        => new(Access(businessGroupId));

    /// <summary>Signs in (answering the 2FA challenge from the outbox when One asks for it) and returns the token.</summary>
    public async Task<string> TokenAsync(string email, string password)
    {
        // If no two-factor is asked for, the login's token is returned as it is.
        var result = await Access().LoginAsync(new OneLoginRequest { Email = email, Password = password }, CancellationToken.None);
        if (result.Response.RequiresTwoFactor)
        {
            result = await Access().VerifyTwoFactorAsync(result.Response.ChallengeId!, new OneTwoFactorVerifyRequest { Code = CodeFor(result.Response.ChallengeId!) }, CancellationToken.None);
        }

        return result.Response.AccessToken;
    }

    /// <summary>
    /// Each outbox line is one JSON object; the last entry for the challenge wins, and Last throws
    /// InvalidOperationException if none matches.
    /// </summary>
    public string CodeFor(string challengeId)
        => File.ReadLines(_outbox)
            .Select(line => JsonDocument.Parse(line).RootElement)
            .Last(sent => sent.GetProperty("challengeId").GetString() == challengeId)
            .GetProperty("code").GetString()!;

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        File.Delete(_outbox);
    }

    /// <summary>
    /// Both getters return the same settings; SaveAsync returns the value without storing it.
    /// </summary>
    private sealed class FixedSettings(CoreSettings settings) : ICoreSettingsStore
    {
        public Task<CoreSettings> GetCoreAsync(CancellationToken cancellationToken) => Task.FromResult(settings);

        public Task<CoreSettings> GetAsync(CancellationToken cancellationToken) => Task.FromResult(settings);

        public Task<CoreSettings> SaveAsync(CoreSettings value, CancellationToken cancellationToken) => Task.FromResult(value);
    }
}
