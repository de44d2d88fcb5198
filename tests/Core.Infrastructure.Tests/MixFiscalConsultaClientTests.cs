using Core.Application.Products;
using Core.Domain.Products;
using Core.Domain.Settings;
using Core.Infrastructure.MixFiscal;

namespace Core.Infrastructure.Tests;

public sealed class MixFiscalStandIn : StandIn
{
    /// <summary>
    /// WriteData runs before the base constructor, so the data file already exists when it is
    /// passed to the script as the --data argument.
    /// </summary>
    public MixFiscalStandIn() : base("mixfiscal/server.py", "--data", WriteData())
    {
    }

    // The repository's data file plus one PIS row filed under an EAN it does not belong to.
    private static string WriteData()
    {
        // Inserts the extra row by rewriting the opening text of the pis array. This depends on
        // the file containing "pis": [ with exactly that spacing; every occurrence of that text
        // gets the row.
        var data = File.ReadAllText(Path.Combine(RepoRoot(), "stubs", "mixfiscal", "data.json"))
            .Replace("\"pis\": [", "\"pis\": [\n    {\"ean_consulta\": \"7890000000017\", \"prod_ean\": \"7891000100103\", \"cst_venda\": \"01\"},");
        // This ICMS row gives 7890000000017 a product of its own. The PIS row consulted for that
        // EAN, however, names another prod_ean, and Refuses_a_reply_for_another_ean relies on that
        // mismatch.
        var icms = "\"icms\": [\n    {\"prod_ean\": \"7890000000017\", \"descritivo_produto\": \"ARROZ 5KG\", \"uf_origem\": \"SP\", \"cst_icms\": \"000\"},";
        var path = Path.Combine(TempDir(), "mixfiscal.json");
        // The edited copy goes to a fresh temporary directory, so the repository's data file stays
        // unchanged.
        File.WriteAllText(path, data.Replace("\"icms\": [", icms));
        return path;
    }
}

/// <summary>
/// xUnit builds one MixFiscalStandIn for the class and disposes it after the last test, which stops
/// the Python process.
/// </summary>
public sealed class MixFiscalConsultaClientTests(MixFiscalStandIn standIn) : IClassFixture<MixFiscalStandIn>
{
    private readonly MixFiscalConsultaClient _client = new(new HttpClient(), new FiscalDescriptionService());
    /// <summary>
    /// The default token is the one the passing tests succeed with; the token test overrides it
    /// with an empty value and a wrong one.
    /// </summary>
    private MixFiscalSettings Settings(string token = "mixfiscal-local-token") => new() { BaseUrl = standIn.BaseUrl, Token = token };

    [Fact]
    public async Task Looks_up_a_product_by_ean_with_its_icms_and_pis_rows()
    {
        // The request barcode carries a leading zero while the data is filed under 13 digits. The
        // lookup still matches, and the product keeps the barcode as it was requested.
        var product = await _client.LookupProductAsync(Settings(), new ProductLookupRequest("07891000100103", "SP"), CancellationToken.None);

        Assert.NotNull(product);
        Assert.Equal(("07891000100103", "LEITE CONDENSADO MOCA 395G", "04029900"), (product.Barcode, product.Description, product.Ncm));
        Assert.Equal(("000", 18m, "SP"), (product.Icms.CstSaida, product.Icms.AliquotaSaida, product.Icms.UfOrigem));
        Assert.StartsWith("ICMS CST000 TRIB.INTEGRAL ALQ18%", product.Icms.Description);
        Assert.Equal(("01", 1.65m, 7.6m), (product.PisCofins.CstSaidaPis, product.PisCofins.AliquotaSaidaPis, product.PisCofins.AliquotaSaidaCofins));
        Assert.Equal("PIS/COFINS CST 01 - PIS 1.65% - COFINS 7.6% - Ent 50", product.PisCofins.Description);
        Assert.Equal(("000", "000001", 0.9m), (product.IbsCbs.CstIbsCbs, product.IbsCbs.Classtrib, product.IbsCbs.AliqCbs));
        // An EAN with no rows in the data gives null rather than an exception.
        Assert.Null(await _client.LookupProductAsync(Settings(), new ProductLookupRequest("7890000000999", "SP"), CancellationToken.None));
    }

    [Fact]
    public async Task Finds_products_by_description()
    {
        var options = await _client.SearchProductsAsync(Settings(), new ProductLookupRequest("coca-cola", "SP"), CancellationToken.None);
        // A lowercase text that is not an EAN matches an uppercase description, and exactly one
        // option comes back.
        Assert.Equal(new ProductLookupOption("7894900011517", "REFRIGERANTE COCA-COLA 2L"), Assert.Single(options));

        // LookupProductAsync with the same text also resolves to that single product, together
        // with its ICMS and PIS rows.
        var product = await _client.LookupProductAsync(Settings(), new ProductLookupRequest("coca-cola", "SP"), CancellationToken.None);
        Assert.Equal(("7894900011517", "060", "04"), (product!.Barcode, product.Icms.CstSaida, product.PisCofins.CstSaidaPis));
    }

    [Fact]
    public async Task Refuses_a_reply_for_another_ean()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _client.LookupProductAsync(Settings(), new ProductLookupRequest("7890000000017", "SP"), CancellationToken.None));
        Assert.Contains("outro codigo", error.Message);
    }

    [Fact]
    public async Task Refuses_without_a_token_or_with_a_wrong_one()
    {
        // For the empty token only the exception type is checked. The wrong token reaches the
        // server, and the server's 401 status and its message both end up in the exception text.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _client.SearchProductsAsync(Settings(""), new ProductLookupRequest("leite", "SP"), CancellationToken.None));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _client.SearchProductsAsync(Settings("errado"), new ProductLookupRequest("leite", "SP"), CancellationToken.None));
        Assert.Contains("HTTP 401", error.Message);
        Assert.Contains("Token de API invalido", error.Message);
    }
}
