/*
 * Integration tests for the SPED 0200 send request. SpedFactory is a class fixture that writes a
 * price data file and starts a Python server from stubs/mixfiscal on a free port. It then hosts
 * the API on Kestrel with its pricing base URL aimed at that server. Each test calls the send
 * service from the host's container, then checks what the server stored (through Posted) and the
 * support database rows (through SupportScalarAsync). The payload validator test runs without the
 * host.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Npgsql;

namespace MivaNia.Api.Tests;

/// <summary>
/// MivaNia.Api with its MixFiscal base pointed at the MixFiscal stand-in (token of branch 1), which
/// keeps what was posted in a store file.
/// </summary>
public sealed class SpedFactory : IDisposable
{
    /// <summary>
    /// Settings puts this value on branch 1 by default, and the data file carries the same value as
    /// its token.
    /// </summary>
    public const string Token = "mixfiscal-token-filial-1";
    /// <summary>
    /// Each fixture gets fresh GUID file names, so runs do not share a store or data file.
    /// </summary>
    public readonly string Store = Path.Combine(Path.GetTempPath(), $"mixfiscal-store-{Guid.NewGuid():N}.json");
    public readonly string Data = Path.Combine(Path.GetTempPath(), $"mixfiscal-data-{Guid.NewGuid():N}.json");
    public readonly string BaseUrl;
    /// <summary>
    /// Python server process, killed in Dispose.
    /// </summary>
    private readonly Process _standIn;
    public readonly SpedApp App;

    public SpedFactory()
    {
        // Released prices for the rice and the beans of branch 1 (unique per run, so each run receives them anew).
        File.WriteAllText(Data, JsonSerializer.Serialize(new
        {
            token = Token,
            precos_liberados = new[]
            {
                new { cnpj_empresa = "12345678000195", cod_item = "2", preco_liberado = 8.99m, grupo = "10", subgrupo = "1", justificativa = "Ajuste de margem", lote = Guid.NewGuid() },
                new { cnpj_empresa = "12345678000195", cod_item = "1", preco_liberado = 28.50m, grupo = "10", subgrupo = "2", justificativa = "Concorrencia", lote = Guid.NewGuid() }
            }
        }));
        // Binding to port 0 lets the OS choose a free port. The listener stops right away so the
        // Python server can bind that number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Climbs five directories from the test binaries to reach stubs/mixfiscal/server.py.
        var server = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/mixfiscal/server.py");
        _standIn = Process.Start("python3", $"{server} --port {port} --data {Data} --store {Store}");
        BaseUrl = $"http://127.0.0.1:{port}/v1";
        // Polls up to 50 times at 100 ms, about 5 seconds, until the port accepts a connection. If
        // it never does, the loop ends and the host starts anyway.
        for (var i = 0; i < 50 && !Listening(port); i++) Thread.Sleep(100);
        // The host is built only after the wait, with the server's base URL.
        App = new SpedApp(BaseUrl);
        App.StartServer();
    }

    private static bool Listening(int port)
    {
        // A connect attempt that throws SocketException counts as not listening yet.
        try { using var client = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; }
    }

    /// <summary>
    /// Reads the whole store file on each call, so it shows the latest post. Clone detaches the
    /// root element from the parsed document.
    /// </summary>
    public JsonElement Posted() => JsonDocument.Parse(File.ReadAllText(Store)).RootElement.Clone();

    /// <summary>
    /// The branches as read from Gestores at start (the saved copy may be sealed with another test
    /// run's keys); branch 1 enabled with the token and the regime set in the monitor (the store's
    /// CRT 3 names none).
    /// </summary>
    public IntegrationSettingsDto Settings(string token = Token)
    {
        // Branches are rebuilt from the monitor's list. Only branch "1" gets the token and Enabled
        // true, every other branch gets an empty token and is disabled, and all get regime "LR".
        // For example, Settings("wrong-token") gives an enabled branch 1 carrying "wrong-token".
        // Pricing is switched on and aimed at the Python server.
        var monitor = App.Services.GetRequiredService<IMonitorDataService>();
        var settings = monitor.GetSettings();
        return settings with
        {
            Branches = monitor.GetBranches().Select(b => new BranchIntegrationSettingsDto(
                b.Id, b.Name, b.Cnpj, b.Uf, b.Id == "1" ? token : "", b.Id == "1", "producao", "", "",
                CodMunicipio: b.CodMunicipio, RegimeTributario: "LR", Perfil: b.Perfil, TipoAtividade: b.TipoAtividade)).ToArray(),
            Pricing = settings.Pricing with { Enabled = true, BaseUrl = BaseUrl }
        };
    }

    public async Task<T> SupportScalarAsync<T>(string sql, params (string Name, object Value)[] parameters)
    {
        // Each call opens and disposes its own connection to the support database, built from the
        // current Gestores settings, so calls share no transaction.
        await using var db = new NpgsqlConnection(DatabaseConnectionStrings.Support(App.Services.GetRequiredService<IMonitorDataService>().GetSettings().Gestores, "MonitorFiscal", 30));
        await db.OpenAsync();
        await using var command = new NpgsqlCommand(sql, db);
        // Parameters bind by name to the @-markers in the SQL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        // The scalar is cast straight to T. A statement without RETURNING yields null, which only
        // the object call in the recovery test asks for.
        return (T)(await command.ExecuteScalarAsync())!;
    }

    public void Dispose()
    {
        // The host is disposed before the Python process is killed and its files are deleted.
        App.Dispose();
        _standIn.Kill();
        File.Delete(Data);
        File.Delete(Store);
    }

    /// <summary>
    /// Like MivaNiaFactory (real Kestrel, Gestores stand-in through conexao.xml), plus the MixFiscal base.
    /// </summary>
    public sealed class SpedApp : Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Program>
    {
        /// <summary>
        /// Each host instance gets its own connection XML file.
        /// </summary>
        private readonly string _connectionXml = Path.Combine(Path.GetTempPath(), $"mivania-conexao-{Guid.NewGuid():N}.xml");
        private readonly string _baseUrl;

        public SpedApp(string baseUrl)
        {
            _baseUrl = baseUrl;
            // The XML row takes host, port and database from environment variables, falling back
            // to local defaults. User and password are set through configuration in
            // ConfigureWebHost instead.
            File.WriteAllText(_connectionXml, $"""
                <DATAPACKET><ROWDATA><ROW NOM_SVR="{MivaNiaFactory.Env("GESTORES_HOST", "127.0.0.1")}" NUM_POR="{MivaNiaFactory.Env("GESTORES_PORT", "5432")}" NOM_DB="{MivaNiaFactory.Env("GESTORES_DB", "gestores")}" FLG_DEF="S" /></ROWDATA></DATAPACKET>
                """);
            // Port 0 lets Kestrel pick a free port, so requests go over a real socket.
            UseKestrel(0);
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("Gestores:ConnectionXmlPath", _connectionXml);
            builder.UseSetting("Gestores:User", MivaNiaFactory.Env("GESTORES_USER", "garrobex"));
            builder.UseSetting("Gestores:Password", MivaNiaFactory.Env("GESTORES_PASSWORD", "garrobex"));
            // Overrides the pricing base URL so the app talks to the Python server.
            builder.UseSetting("MixFiscal:BaseUrl", _baseUrl);
        }
    }
}

/// <summary>
/// One SpedFactory, and so one Python server and one host, serves every test in this class. Rows
/// and stored posts left by one test remain visible to the next.
/// </summary>
public sealed class Sped0200Tests(SpedFactory sped) : IClassFixture<SpedFactory>
{
    private ISped0200SendRequestService Service => sped.App.Services.GetRequiredService<ISped0200SendRequestService>();

    [Fact]
    public async Task Send_now_sends_the_branch_catalog_with_prerequisites_to_MixFiscal()
    {
        // The result carries status, message, last response and counts.
        var result = await Service.RequestSendNowAsync(sped.Settings(), CancellationToken.None);

        // The failure message joins the result's message and last response, so a failed send shows
        // why.
        Assert.True(result.Status == "sent", result.Message + result.LastResponse);
        var posted = sped.Posted();
        // Branch 1 and branch 2 (which shares its catalog) each send the active products; the inactive soda stays out.
        var catalog = posted.GetProperty("0200").GetProperty("12345678000195");
        // Product codes are the property names under the company's CNPJ key.
        var codes = catalog.EnumerateObject().Select(p => p.Name).ToArray();
        Assert.Contains("1", codes);
        Assert.Contains("2", codes);
        Assert.DoesNotContain("3", codes);
        var rice = catalog.GetProperty("1");
        Assert.Equal("ARROZ TIPO 1 5KG", rice.GetProperty("descr_item").GetString());
        Assert.Equal(40m, rice.GetProperty("qtde_estoque").GetDecimal());
        // The entry and exit scenarios of SP, each with the rice's ICMS (18%, CFOP 5102) and PIS/COFINS (CST 01).
        Assert.Equal(2, rice.GetProperty("cenarios").GetArrayLength());
        Assert.All(rice.GetProperty("cenarios").EnumerateArray(), s =>
        {
            Assert.Equal(18m, s.GetProperty("aliq_icms").GetDecimal());
            Assert.Equal("01", s.GetProperty("cst_saida_pis").GetString());
        });
        // Besides the 0200 catalog, the post holds the prerequisite records keyed by path: 0000
        // identification, 0150 participant, 0190 units and 0220 conversion factors.
        var records = posted.GetProperty("records");
        Assert.Contains(records.GetProperty("sped/0000_identificacaoentidade").EnumerateArray(), r => r.GetProperty("cnpj").GetString() == "12345678000195");
        Assert.Equal("98765432000198", records.GetProperty("sped/0150_cadastroparticipante")[0].GetProperty("cnpj").GetString());
        Assert.Equal("FD", records.GetProperty("sped/0220_fatoresconversaounidades")[0].GetProperty("unid_convertida").GetString());
        Assert.Contains(records.GetProperty("sped/0190_identificacaounidadesmedidas").EnumerateArray(), r => r.GetProperty("unidade").GetString() == "FD");
        // ProductsSent counts the products of both CNPJ catalogs, so it equals branch 1's codes
        // plus every code under the second key.
        Assert.Equal(codes.Length + posted.GetProperty("0200").GetProperty("123456780002").EnumerateObject().Count(), result.ProductsSent);
        Assert.Equal(2, result.BranchesProcessed);
        // After a successful send, branch 1's generation row is still "pending".
        Assert.Equal("pending", await sped.SupportScalarAsync<string>(
            "select status from monitor_catalog_generations where request_id = @id and branch_id = '1'", ("id", result.Id)));
    }

    [Fact]
    public async Task Recovery_worker_fails_requests_left_processing_before_the_restart()
    {
        // The stale row has been processing for seven hours. The recent row was requested five
        // hours ago and is still pending.
        var stale = await sped.SupportScalarAsync<long>(
            "insert into monitor_send_requests (request_type, status, started_at) values ('sped_0200', 'processing', now() - interval '7 hours') returning id");
        var recent = await sped.SupportScalarAsync<long>(
            "insert into monitor_send_requests (request_type, status, requested_at) values ('sped_0200', 'pending', now() - interval '5 hours') returning id");
        // Locks this test process left from earlier tests would hold recovery back until they expire.
        await sped.SupportScalarAsync<object>("delete from monitor_operation_locks where owner_process_id = @pid", ("pid", Environment.ProcessId));
        // WithWebHostBuilder with an empty callback builds a second host from the same
        // configuration, so its startup recovery runs against the same database. Disposing it
        // stops only this host.
        using var restarted = sped.App.WithWebHostBuilder(_ => { });
        restarted.StartServer();

        string status = "";
        // Polls up to 60 times at 500 ms, about 30 seconds, and stops as soon as the stale row
        // reads failed.
        for (var i = 0; i < 60 && status != "failed"; i++)
        {
            await Task.Delay(500);
            status = await sped.SupportScalarAsync<string>("select status from monitor_send_requests where id = @id", ("id", stale));
        }

        Assert.Equal("failed", status);
        // Although five hours old, the pending row is left as it was.
        Assert.Equal("pending", await sped.SupportScalarAsync<string>("select status from monitor_send_requests where id = @id", ("id", recent)));
    }

    [Fact]
    public async Task Products_marked_do_not_send_are_skipped()
    {
        // The upsert sets the flag even if a row for branch 1, product 2 already exists.
        await sped.SupportScalarAsync<long>(
            "insert into monitor_product_preferences (branch_id, product_code, do_not_send) values ('1', '2', true) on conflict (branch_id, product_code) do update set do_not_send = true returning id");
        try
        {
            var result = await Service.RequestSendNowAsync(sped.Settings(), CancellationToken.None);

            // The check uses "at least one" because other products may be skipped too.
            Assert.True(result.ProductsSkipped >= 1);
            Assert.DoesNotContain("2", sped.Posted().GetProperty("0200").GetProperty("12345678000195").EnumerateObject().Select(p => p.Name));
            // The preference is per branch: the second CNPJ's catalog still carries product 2.
            Assert.True(sped.Posted().GetProperty("0200").GetProperty("123456780002").TryGetProperty("2", out _));
        }
        finally
        {
            // Deleted in finally so later tests send product 2 again.
            await sped.SupportScalarAsync<long>("delete from monitor_product_preferences where branch_id = '1' and product_code = '2' returning id");
        }
    }

    [Fact]
    public async Task A_refused_token_or_missing_regime_fails_the_request_and_no_enabled_branch_fails_it_without_sending()
    {
        // Every branch loses its regime, and the service throws an error naming the empty field.
        var noRegime = sped.Settings() with { Branches = sped.Settings().Branches.Select(b => b with { RegimeTributario = null }).ToArray() };
        var contract = await Assert.ThrowsAsync<InvalidOperationException>(() => Service.RequestSendNowAsync(noRegime, CancellationToken.None));
        Assert.Contains("'regime_tributario' vazio", contract.Message);

        // Branch 1 carries a token that the server refuses with HTTP 401. The service throws, and
        // the request row stored with the same message is marked failed.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Service.RequestSendNowAsync(sped.Settings("wrong-token"), CancellationToken.None));
        Assert.Contains("HTTP 401", error.Message);
        Assert.Equal("failed", await sped.SupportScalarAsync<string>("select status from monitor_send_requests where message = @message order by id desc limit 1", ("message", error.Message)));

        var settings = sped.Settings();
        // With every branch disabled, the call returns a failed result instead of throwing.
        var none = await Service.RequestSendNowAsync(settings with { Branches = settings.Branches.Select(b => b with { Enabled = false }).ToArray() }, CancellationToken.None);
        Assert.Equal("failed", none.Status);
        Assert.Contains("Nenhuma filial esta ligada", none.Message);
    }

    [Fact]
    public void Payload_contract_names_missing_fields_and_stops_after_twenty_problems()
    {
        // The item lacks descr_item and cenarios, and its one price entry lacks preco_venda.
        // Passing it twice reaches the twenty-problem limit.
        var item = new Dictionary<string, object?> { ["cnpj_empresa"] = "1", ["cod_item"] = "9", ["precos"] = new List<Dictionary<string, object?>> { new() { ["tabela"] = "1" } } };
        // Each error is prefixed with the path minus its leading slash, followed by the item
        // index.
        var errors = MixFiscalPayloadContractValidator.ValidateSped0200Payload("/sped/0200_tabelaidentificacaoitens", [item, item]);
        Assert.Contains("sped/0200[0]: campo obrigatorio 'descr_item' vazio.", errors);
        Assert.Contains("sped/0200[0]: campo numerico obrigatorio 'precos[0].preco_venda' vazio.", errors);
        Assert.Contains("sped/0200[0]: lista obrigatoria 'cenarios' vazia.", errors);
        Assert.Equal("validacao interrompida apos 20 problema(s).", errors[^1]);
        // The path "produtos" is not checked as 0200, so the same item gives no errors.
        Assert.Empty(MixFiscalPayloadContractValidator.ValidateSped0200Payload("produtos", [item]));
        // A single-record payload that is not a JSON object gives just that one error.
        Assert.Equal(["payload SPED precisa ser um objeto JSON."], MixFiscalPayloadContractValidator.ValidateSpedSinglePayload("sped/0190_identificacaounidadesmedidas", "x"));
    }
}
