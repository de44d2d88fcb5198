/*
 * Starts Core.Api's Program in-process on a Kestrel port, points it at the Gestores PostgreSQL
 * database through a generated connection XML and credentials from environment variables, and
 * launches the python server under stubs/mixfiscal. A separate service provider built from
 * AddCoreApplication and AddCoreInfrastructure supplies ProductRegistrationService, with fixed
 * settings naming that server and branch 1. The hosted app's address goes into CORE_MIVANIA_URL
 * before that provider is built. ProductsTests then checks lookup, barcode availability, sequence
 * status and branch scope, plus a registration that is read back from the database with Npgsql.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Core.Application.Abstractions;
using Core.Application.Products;
using Core.Domain.Products;
using Core.Domain.Settings;
using Core.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Core.Application.Tests;

/// <summary>
/// ProductRegistrationService as Core.Api joins it (AddCoreApplication + AddCoreInfrastructure), with
/// the MixFiscal stand-in (stubs/mixfiscal) and MivaNia.Api's catalog bridge on loopback ports over
/// the Gestores stand-in database (stubs/gestores/up.sh).
/// </summary>
public sealed class ProductsFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// An empty variable counts as unset, so the fallback covers both missing and empty values.
    /// </summary>
    public static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

    /// <summary>
    /// A per-instance path for the connection XML handed to the hosted app.
    /// </summary>
    private readonly string _conexao = Path.Combine(Path.GetTempPath(), $"products-conexao-{Guid.NewGuid():N}.xml");
    private readonly Process _mixFiscal;
    private readonly ServiceProvider _provider;

    public ProductsFixture()
    {
        // Written before StartServer, because ConfigureWebHost hands this path to the app while
        // the server starts.
        File.WriteAllText(_conexao, $"""<DATAPACKET><ROWDATA><ROW NOM_SVR="{Env("GESTORES_HOST", "127.0.0.1")}" NUM_POR="{Env("GESTORES_PORT", "5432")}" NOM_DB="{Env("GESTORES_DB", "gestores")}" /></ROWDATA></DATAPACKET>""");
        // Port 0 lets Kestrel pick a free port, and CreateClient's base address then carries the
        // actual URL.
        UseKestrel(0);
        StartServer();
        Environment.SetEnvironmentVariable("CORE_MIVANIA_URL", CreateClient().BaseAddress!.ToString());
        Environment.SetEnvironmentVariable("MIVANIA_LOCAL_CONTROL_KEY", "products-tests");

        // The OS picks a free port for the python server, and the listener is stopped before the
        // server binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Enterprise.slnx")))
        {
            dir = dir.Parent!;
        }

        _mixFiscal = Process.Start("python3", [Path.Combine(dir.FullName, "stubs", "mixfiscal", "server.py"), "--port", port.ToString()]);
        using (var probe = new TcpClient())
        {
            // Up to 100 attempts, sleeping 100 ms only after a failed connect; the loop ends as
            // soon as one succeeds and raises no error if none does.
            for (var i = 0; !probe.Connected && i < 100; i++)
            {
                try { probe.Connect(IPAddress.Loopback, port); } catch (SocketException) { Thread.Sleep(100); }
            }
        }

        var settings = new CoreSettings
        {
            MixFiscal = new MixFiscalSettings { BaseUrl = $"http://127.0.0.1:{port}", Token = "mixfiscal-local-token" },
            Gestores = new GestoresSettings { Branch = 1 }
        };
        // Built apart from the hosted app, so tests resolve the service directly with their own
        // settings.
        var services = new ServiceCollection().AddCoreApplication().AddCoreInfrastructure();
        // Registered after the infrastructure services, so resolving a single ICoreSettingsStore
        // returns this last registration.
        services.AddSingleton<ICoreSettingsStore>(new FixedSettings(settings));
        _provider = services.BuildServiceProvider();
    }

    /// <summary>
    /// Every read opens a new scope, and xUnit makes a new ProductsTests per test, so each test
    /// gets its own service.
    /// </summary>
    public ProductRegistrationService Service => _provider.CreateScope().ServiceProvider.GetRequiredService<ProductRegistrationService>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // These settings feed the hosted app's configuration, with user and password falling back
        // as in Env.
        builder.UseSetting("Gestores:ConnectionXmlPath", _conexao);
        builder.UseSetting("Gestores:User", Env("GESTORES_USER", "garrobex"));
        builder.UseSetting("Gestores:Password", Env("GESTORES_PASSWORD", "garrobex"));
    }

    protected override void Dispose(bool disposing)
    {
        // The python process is stopped before the provider and the web host are disposed.
        _mixFiscal.Kill();
        _mixFiscal.WaitForExit();
        _provider.Dispose();
        base.Dispose(disposing);
    }

    private sealed class FixedSettings(CoreSettings settings) : ICoreSettingsStore
    {
        public Task<CoreSettings> GetCoreAsync(CancellationToken cancellationToken) => Task.FromResult(settings);

        public Task<CoreSettings> GetAsync(CancellationToken cancellationToken) => Task.FromResult(settings);

        public Task<CoreSettings> SaveAsync(CoreSettings value, CancellationToken cancellationToken) => Task.FromResult(value);
    }
}

public sealed class ProductsTests(ProductsFixture fixture) : IClassFixture<ProductsFixture>
{
    /// <summary>
    /// A barcode the tests expect to be in the database already.
    /// </summary>
    private const string SeededEan = "7891000100103";
    private readonly ProductRegistrationService _service = fixture.Service;
    /// <summary>
    /// "789" plus a random ten-digit number gives a 13-character barcode; for example,
    /// 1_234_567_890 gives "7891234567890". A new one per test instance keeps registrations from
    /// colliding with earlier runs.
    /// </summary>
    private readonly string _newBarcode = "789" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);

    [Fact]
    public async Task Lookup_joins_mixfiscal_tax_data_with_the_gestores_product_and_misses_an_unknown_ean()
    {
        // The known barcode returns tax fields and the matching Gestores product, an unknown one
        // returns null, and a text search without a branch yields a single match.
        var product = await _service.LookupAsync(new ProductLookupRequest(SeededEan, "SP", Branch: 1), CancellationToken.None);

        Assert.NotNull(product);
        Assert.Equal(("000", 18m, "01"), (product.Icms.CstSaida, product.Icms.AliquotaSaida, product.PisCofins.CstSaidaPis));
        Assert.StartsWith("ICMS CST000 TRIB.INTEGRAL ALQ18%", product.Icms.Description);
        Assert.Equal((true, 1, "ARROZ TIPO 1 5KG"), (product.Gestores.Exists, product.Gestores.ProductCode, product.Gestores.Description));
        Assert.Null(await _service.LookupAsync(new ProductLookupRequest("7890000000999", "SP", Branch: 1), CancellationToken.None));
        Assert.Equal("7894900011517", Assert.Single(await _service.SearchAsync(new ProductLookupRequest("coca-cola", "SP"), CancellationToken.None)).Barcode);
    }

    [Fact]
    public async Task Barcode_is_available_only_when_the_catalog_lacks_it()
    {
        Assert.False(await _service.IsBarcodeAvailableAsync(new BarcodeAvailabilityRequest(SeededEan, Branch: 1), CancellationToken.None));
        // The fresh random barcode is expected to be free.
        Assert.True(await _service.IsBarcodeAvailableAsync(new BarcodeAvailabilityRequest(_newBarcode), CancellationToken.None));
    }

    [Fact]
    public async Task Reports_gestores_status_and_the_sequences_a_kind_needs_and_refuses_an_unknown_kind()
    {
        Assert.True((await _service.ValidateGestoresAsync(CancellationToken.None)).Connected);

        // For branch 2, the product cadastro lives in shared branch 1, and the status lists 16
        // required tables and reports ready.
        var status = await _service.ValidateGestoresSequencesAsync(2, "product", CancellationToken.None);
        Assert.Equal((2, 1, true, true), (status.OperationalBranch, status.CadastroBranch, status.SharedCadastro, status.Ready));
        Assert.Equal(16, status.RequiredTables.Count);

        // An unknown kind throws instead of returning a not-ready status.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.ValidateGestoresSequencesAsync(1, "clientes", CancellationToken.None));
    }

    [Fact]
    public async Task Branch_is_in_scope_only_for_a_user_holding_its_cnpj()
    {
        // Only a list holding branch 1's CNPJ passes; another CNPJ or an empty list is out of
        // scope.
        Assert.True(await _service.IsBranchInUserScopeAsync(1, ["12345678000195"], CancellationToken.None));
        Assert.False(await _service.IsBranchInUserScopeAsync(1, ["99.999.999/0001-99"], CancellationToken.None));
        Assert.False(await _service.IsBranchInUserScopeAsync(1, [], CancellationToken.None));
    }

    [Fact]
    public async Task Register_sends_the_product_through_the_catalog_bridge_into_gestores()
    {
        var candidate = await _service.LookupAsync(new ProductLookupRequest("7894900011517", "SP", Branch: 1), CancellationToken.None);

        var result = await _service.RegisterAsync(new ProductRegistrationOptions
        {
            Product = candidate! with { Barcode = _newBarcode },
            Branch = 1,
            AuditUser = "ANA",
            AuditGestoresUserId = 7
        }, CancellationToken.None);

        // The service's messages are joined as the assertion text, so a failed registration shows
        // why it failed.
        Assert.True(result.Success, string.Join(" ", result.Messages));
        // Uses the same environment variables and fallbacks as the fixture, so the query reads the
        // database the app wrote to.
        var connection = new NpgsqlConnectionStringBuilder
        {
            Host = ProductsFixture.Env("GESTORES_HOST", "127.0.0.1"),
            Port = int.Parse(ProductsFixture.Env("GESTORES_PORT", "5432")),
            Database = ProductsFixture.Env("GESTORES_DB", "gestores"),
            Username = ProductsFixture.Env("GESTORES_USER", "garrobex"),
            Password = ProductsFixture.Env("GESTORES_PASSWORD", "garrobex")
        };
        await using var db = new NpgsqlConnection(connection.ConnectionString);
        await db.OpenAsync();
        // A parameterized lookup of the new barcode, whose id must equal the id the service
        // reported.
        await using var command = new NpgsqlCommand("select id_produto from est_produto where cod_barra = @barcode", db);
        command.Parameters.AddWithValue("barcode", _newBarcode);
        Assert.Equal(result.ProductId, Convert.ToInt64(await command.ExecuteScalarAsync()));
        // Once registered, the barcode is no longer available in branch 1.
        Assert.False(await _service.IsBarcodeAvailableAsync(new BarcodeAvailabilityRequest(_newBarcode, Branch: 1), CancellationToken.None));
    }
}
