/*
 * Hosts the API on a real Kestrel port, pointed at the Gestores database through a temporary
 * connection XML built from GESTORES_* environment variables or fallback values.
 * StoredSettingsAsync reads the persisted settings JSON straight from the MonitorFiscal database,
 * so tests can check what was written to storage, including the "dp:v1:" prefix on protected
 * secrets. Parallel test runs are disabled for the whole assembly, because both test classes
 * change the same stored settings and database. The tests cover the health endpoint, the branches
 * saved at start-up, and token capture for valid, blank, malformed and unknown branches.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MivaNia.Api.Services;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivaNia.Api.Tests;

/// <summary>
/// MivaNia.Api on a real Kestrel loopback port (the token capture answers loopback callers only),
/// pointed at the Gestores stand-in database through a conexao.xml written from GESTORES_*.
/// </summary>
public sealed class MivaNiaFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// An unset or empty variable both fall back to the default.
    /// </summary>
    public static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

    public readonly string ConnectionXml = Path.Combine(Path.GetTempPath(), $"mivania-conexao-{Guid.NewGuid():N}.xml");

    public MivaNiaFactory()
    {
        // Only the second row is flagged S and carries the real host, port and database. The first
        // row differs in all three, so tests reach the right database only when the row flagged S
        // is used.
        File.WriteAllText(ConnectionXml, $"""
            <DATAPACKET><ROWDATA>
              <ROW NOM_SVR="127.0.0.1" NUM_POR="1" NOM_DB="other" FLG_DEF="N" />
              <ROW NOM_SVR="{Env("GESTORES_HOST", "127.0.0.1")}" NUM_POR="{Env("GESTORES_PORT", "5432")}" NOM_DB="{Env("GESTORES_DB", "gestores")}" FLG_DEF="S" />
            </ROWDATA></DATAPACKET>
            """);
        UseKestrel(0);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Gestores:ConnectionXmlPath", ConnectionXml);
        builder.UseSetting("Gestores:User", Env("GESTORES_USER", "garrobex"));
        builder.UseSetting("Gestores:Password", Env("GESTORES_PASSWORD", "garrobex"));
    }

    public async Task<JsonElement> StoredSettingsAsync()
    {
        // Pooling is off, so each read opens and fully closes its own physical connection.
        var connection = new NpgsqlConnectionStringBuilder
        {
            Host = Env("GESTORES_HOST", "127.0.0.1"),
            Port = int.Parse(Env("GESTORES_PORT", "5432")),
            Database = "MonitorFiscal",
            Username = Env("GESTORES_USER", "garrobex"),
            Password = Env("GESTORES_PASSWORD", "garrobex"),
            Pooling = false
        };
        await using var db = new NpgsqlConnection(connection.ConnectionString);
        await db.OpenAsync();
        await using var command = new NpgsqlCommand("select settings_json::text from monitor_integration_settings where id = 1", db);
        // Clone gives a root element that does not depend on the parsed JsonDocument.
        return JsonDocument.Parse((string)(await command.ExecuteScalarAsync())!).RootElement.Clone();
    }
}

public sealed class MivaNiaApiTests(MivaNiaFactory factory) : IClassFixture<MivaNiaFactory>
{
    /// <summary>
    /// xUnit creates a test class instance per test, so Start runs before every test on the one
    /// shared factory.
    /// </summary>
    private readonly HttpClient _client = Start(factory);

    private static HttpClient Start(MivaNiaFactory factory)
    {
        factory.StartServer();
        return factory.CreateClient();
    }

    [Fact]
    public async Task Health_reports_ok()
    {
        var health = await _client.GetFromJsonAsync<JsonElement>("/api/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal("MivaNia.Api", health.GetProperty("service").GetString());
    }

    [Fact]
    public async Task Start_creates_support_database_and_saves_active_branches_with_protected_secrets()
    {
        var stored = await factory.StoredSettingsAsync();
        // Branches 1 and 2 must be stored, branch 3 must not, and the Gestores password must be
        // stored protected.
        var branches = stored.GetProperty("branches").EnumerateArray().Select(b => b.GetProperty("branchId").GetString()).ToArray();
        Assert.Contains("1", branches);
        Assert.Contains("2", branches);
        Assert.DoesNotContain("3", branches);
        Assert.StartsWith("dp:v1:", stored.GetProperty("gestores").GetProperty("password").GetString());
        Assert.Equal(new[] { "1", "2" }, factory.Services.GetRequiredService<IMonitorDataService>().GetBranches().Select(b => b.Id).Take(2));
    }

    [Fact]
    public async Task Capture_stores_the_branch_token_protected()
    {
        // Branch 1's token capture should succeed, be stored protected in tokenAlias, unprotect to
        // the expected token, and be returned unprotected by GetSettings.
        var response = await _client.PostAsync("/api/monitor/mixfiscal/token/capture/1", null);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("captured").GetBoolean());

        var stored = (await factory.StoredSettingsAsync()).GetProperty("branches").EnumerateArray()
            .Single(b => b.GetProperty("branchId").GetString() == "1").GetProperty("tokenAlias").GetString()!;
        Assert.StartsWith("dp:v1:", stored);
        var secrets = factory.Services.GetRequiredService<IIntegrationSettingsSecretProtector>();
        Assert.Equal("mixfiscal-token-filial-1", secrets.UnprotectValue(stored));
        Assert.Equal("mixfiscal-token-filial-1",
            factory.Services.GetRequiredService<IMonitorDataService>().GetSettings().Branches.Single(b => b.BranchId == "1").TokenAlias);
    }

    [Fact]
    public async Task Capture_refuses_blank_token_non_canonical_id_and_unknown_branch()
    {
        // Branch 2 has no token, so capture answers 400 with captured false. "007" is refused as
        // non-canonical with 400, and unknown branch 99 gets 503.
        var blank = await _client.PostAsync("/api/monitor/mixfiscal/token/capture/2", null);
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
        Assert.False((await blank.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("captured").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsync("/api/monitor/mixfiscal/token/capture/007", null)).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await _client.PostAsync("/api/monitor/mixfiscal/token/capture/99", null)).StatusCode);
    }
}
