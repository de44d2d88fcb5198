using System.Net;
using System.Net.Http.Json;
using Core.Domain.Gestores;
using Core.Domain.Products;
using Core.Domain.Settings;
using Npgsql;
using CoreCatalog = Core.Infrastructure.Gestores.GestoresProductRepository;

namespace MivaNia.Api.Tests;

/// <summary>
/// The api/catalog routes as Core calls them: through Core.Infrastructure's HTTP GestoresProductRepository
/// (control key from MIVANIA_LOCAL_CONTROL_KEY, address from CORE_MIVANIA_URL) into the real controller,
/// Catalog.GestoresProductRepository and the Gestores stand-in (branch 2 registers in branch 1's catalog).
/// </summary>
public sealed class CatalogTests : IClassFixture<MivaNiaFactory>
{
    private readonly HttpClient _client;
    private readonly CoreCatalog _core;

    /// <summary>
    /// xUnit runs this before every test against the same shared MivaNiaFactory.
    /// </summary>
    public CatalogTests(MivaNiaFactory factory)
    {
        // The server has to be running before CreateClient, and before its BaseAddress is copied
        // into CORE_MIVANIA_URL.
        factory.StartServer();
        _client = factory.CreateClient();
        Environment.SetEnvironmentVariable("CORE_MIVANIA_URL", _client.BaseAddress!.ToString());
        Environment.SetEnvironmentVariable("MIVANIA_LOCAL_CONTROL_KEY", "catalog-test-key");
        // A separate HttpClient from _client, which the refusal test uses to post to the API
        // directly.
        _core = new CoreCatalog(new HttpClient());
    }

    /// <summary>
    /// Only the branch is set; every other Gestores setting keeps its default.
    /// </summary>
    private static GestoresSettings Branch(int branch) => new() { Branch = branch };

    /// <summary>
    /// Builds a 13-digit barcode: 789 followed by a random 10-digit number, since the upper bound
    /// is exclusive. Repeated runs therefore rarely reuse a barcode.
    /// </summary>
    private static string NewBarcode() => "789" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);

    /// <summary>
    /// The uf parameter sets the ICMS origin and destination and the IBS/CBS origin together, so
    /// passing "RJ" makes every state field name another state.
    /// </summary>
    private static ProductRegistrationOptions Registration(string barcode, string uf = "SP") => new()
    {
        AuditUser = "ana",
        AuditGestoresUserId = 7,
        Product = new ProductCandidate
        {
            Barcode = barcode, Description = "OLEO DE SOJA 900ML", Ncm = "15079011", Brand = "TIO GRAO", Price = 7.99m,
            Icms = new IcmsTaxInfo { UfOrigem = uf, UfDestino = uf, Tipo = "V", CstSaida = "000", AliquotaSaida = 18 },
            PisCofins = new PisCofinsTaxInfo { CstSaidaPis = "01", CstSaidaCofins = "01", AliquotaSaidaPis = 1.65m, AliquotaSaidaCofins = 7.6m },
            IbsCbs = new IbsCbsTaxInfo { UfOrigem = uf, CstIbsCbs = "000", Classtrib = "000001", AliqCbs = 0.9m, Nfce = new IbsCbsNfceTaxInfo { TipoDocumento = "CF" } }
        }
    };

    [Fact]
    public async Task Branches_lists_active_branches_with_digit_cnpj()
    {
        var branches = await _core.ListBranchesAsync(Branch(1), default);
        // Branches 1 and 2 are listed, in that order.
        Assert.Equal(new[] { 1, 2 }, branches.Select(b => b.Code));
        // The CNPJ comes back as 14 digits only.
        Assert.Equal("12345678000195", branches[0].Cnpj);
    }

    [Fact]
    public async Task Brands_lists_the_cadastro_branch_brands()
    {
        var brands = await _core.ListBrandsAsync(Branch(2), default);
        // Branch 2 gets the brands of its cadastro branch; the pattern checks one brand's id, code
        // and description.
        Assert.Contains(brands, b => b is { Id: 100001, Code: 1, Description: "TIO GRAO" });
    }

    [Fact]
    public async Task Product_reads_the_catalog_row_with_brand_and_taxes_and_a_miss_as_not_existing()
    {
        var rice = await _core.FindProductAsync(Branch(2), "7891000100103", default);
        Assert.True(rice!.Exists);
        // A found product has non-null ProductId and ProductCode, and its PisCofins map holds
        // cst_venda.
        Assert.Equal((100001L, 1, "TIO GRAO", "UN", "ICMS CST 000 18%"), (rice.ProductId!.Value, rice.ProductCode!.Value, rice.Brand, rice.Unit, rice.IcmsDescription));
        Assert.Equal("01", rice.PisCofins["cst_venda"]);

        // A barcode missing from the catalog gives a result with Exists false, not null.
        var missing = await _core.FindProductAsync(Branch(1), "7890000000001", default);
        Assert.False(missing!.Exists);
    }

    [Fact]
    public async Task Barcode_availability_is_false_for_a_catalog_barcode()
    {
        // The first barcode is in the catalog, so it is taken; the second is not, so it is free.
        Assert.False(await _core.IsBarcodeAvailableAsync(Branch(2), "7891000100103", default));
        Assert.True(await _core.IsBarcodeAvailableAsync(Branch(2), "7890000000001", default));
    }

    [Fact]
    public async Task Status_reports_the_connection_and_cadastro_branch()
    {
        var status = await _core.ValidateAsync(Branch(2), default);
        // Branch 2 reports that it is connected and that branch 1 is its cadastro branch.
        Assert.Equal((true, 2, 1), (status.Connected, status.Branch, status.CadastroBranch));
    }

    [Fact]
    public async Task Sequences_reports_the_missing_seg_tabela_rows_of_the_cadastro_branch()
    {
        // Of the three tables, est_produto and cal_icms have seg_tabela rows and nao_existe does
        // not. So Ready is false and only nao_existe is listed as missing.
        var status = await _core.ValidateSequencesAsync(Branch(2), 2, ["est_produto", "cal_icms", "nao_existe"], default);
        Assert.Equal((1, true, false), (status.CadastroBranch, status.SharedCadastro, status.Ready));
        Assert.Equal(new[] { "nao_existe" }, status.MissingTables);
    }

    [Fact]
    public async Task Cadastro_branch_follows_the_shared_catalog_mapping()
    {
        // Branch 2 resolves to cadastro branch 1 with the shared flag set, while branch 1 resolves
        // to itself with the flag unset.
        Assert.Equal(new GestoresBranchResolution(2, 1, true), await _core.ResolveCadastroBranchAsync(Branch(2), 2, default));
        Assert.Equal(new GestoresBranchResolution(1, 1, false), await _core.ResolveCadastroBranchAsync(Branch(1), 1, default));
    }

    [Fact]
    public async Task Register_writes_the_product_with_its_tax_rules_once()
    {
        var barcode = NewBarcode();
        var result = await _core.RegisterProductAsync(Branch(2), Registration(barcode), default);
        // If registration fails, its messages become the assertion text.
        Assert.True(result.Success, string.Join(" ", result.Messages));

        var product = await _core.FindProductAsync(Branch(2), barcode, default);
        // The lookup returns the id that registration reported, along with the brand sent in the
        // candidate.
        Assert.Equal((result.ProductId, "TIO GRAO"), (product!.ProductId, product.Brand));
        Assert.StartsWith("IBS/CBS CST 000", product.IbsCbsDescription);
        // Uses the GESTORES_* variables or their defaults; with Pooling=false the connection
        // really closes when it is disposed.
        await using var db = new NpgsqlConnection($"Host={MivaNiaFactory.Env("GESTORES_HOST", "127.0.0.1")};Port={MivaNiaFactory.Env("GESTORES_PORT", "5432")};Database={MivaNiaFactory.Env("GESTORES_DB", "gestores")};Username={MivaNiaFactory.Env("GESTORES_USER", "garrobex")};Password={MivaNiaFactory.Env("GESTORES_PASSWORD", "garrobex")};Pooling=false");
        await db.OpenAsync();
        // Joins the product to its ICMS UF rule and reads the CFOP, the CST and use_al as one
        // space-joined string.
        await using var detail = new NpgsqlCommand("select uf.cfop || ' ' || uf.cst || ' ' || p.use_al from est_produto p join cal_icms_uf uf on uf.id_calc_icms = p.id_calc_icms where p.id_produto = @id", db);
        detail.Parameters.AddWithValue("id", (int)result.ProductId!.Value);
        // CFOP 5102, the CST 000 from the candidate, and the audit user stored in use_al.
        Assert.Equal("5102 000 ana", await detail.ExecuteScalarAsync());

        // A second registration with the same barcode is refused with status barcode_in_use.
        var again = await _core.RegisterProductAsync(Branch(2), Registration(barcode), default);
        Assert.Equal((false, "barcode_in_use"), (again.Success, again.Status));
    }

    [Fact]
    public async Task Register_is_refused_without_audit_user_for_an_unknown_branch_and_for_taxes_of_another_uf()
    {
        var barcode = NewBarcode();
        // Posted straight to the controller without AuditGestoresUserId, so the API answers 400 on
        // its own.
        var noAudit = await _client.PostAsJsonAsync("/api/catalog/register", Registration(barcode) with { Branch = 1, AuditGestoresUserId = null });
        Assert.Equal(HttpStatusCode.BadRequest, noAudit.StatusCode);
        // Branch 99 is unknown, and taxes for RJ do not match the branch; the Core client surfaces
        // both as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _core.RegisterProductAsync(Branch(99), Registration(barcode), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _core.RegisterProductAsync(Branch(1), Registration(barcode, "RJ"), default));
        // The barcode is still free afterwards, so none of the three refused calls wrote the
        // product.
        Assert.True(await _core.IsBarcodeAvailableAsync(Branch(1), barcode, default));
    }
}
