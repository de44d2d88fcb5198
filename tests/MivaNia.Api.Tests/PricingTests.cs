/*
 * Tests the pricing catalog service directly: sending products, receiving released prices, and
 * approving, rejecting or deleting them, against the SpedFactory host and the main database. The
 * constructor clears the per-item send state of branches 1 and 2, so each test starts with nothing
 * recorded as sent. Each test sends products before fetching returns, and the approval test puts
 * back the price it writes.
 */
using Microsoft.Extensions.DependencyInjection;
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Npgsql;

namespace MivaNia.Api.Tests;

public sealed class PricingTests : IClassFixture<SpedFactory>
{
    private readonly SpedFactory sped;

    /// <summary>
    /// xUnit constructs the class for each test. A constructor cannot await, so the cleanup blocks
    /// on GetAwaiter().GetResult().
    /// </summary>
    public PricingTests(SpedFactory sped)
    {
        this.sped = sped;
        // This run's stand-in has seen nothing, so what earlier runs sent counts as not sent.
        sped.SupportScalarAsync<object>("delete from monitor_pricing_item_state where branch_id in ('1', '2')").GetAwaiter().GetResult();
    }

    /// <summary>
    /// Resolved from the host's services on each use.
    /// </summary>
    private IPricingCatalogSendService Service => sped.App.Services.GetRequiredService<IPricingCatalogSendService>();

    [Fact]
    public async Task Products_send_now_posts_the_products_once_until_they_change()
    {
        var first = await Service.RequestProductsSendNowAsync(sped.Settings(), CancellationToken.None);

        Assert.Equal("sent", first.Status);
        // The posted payload keys products by CNPJ|code. Product 1 must carry sale price 27.90 and
        // stock 40.
        var rice = sped.Posted().GetProperty("pricing").GetProperty("produtos").GetProperty("12345678000195|1");
        Assert.Equal(27.90m, rice.GetProperty("valor_venda").GetDecimal());
        Assert.Equal(40m, rice.GetProperty("qtde_estoque").GetDecimal());
        // On the second send nothing is sent. Every product from the first call, whether sent or
        // skipped, now counts as skipped.
        var again = await Service.RequestProductsSendNowAsync(sped.Settings(), CancellationToken.None);
        Assert.Equal(0, again.ProductsSent);
        Assert.Equal(first.ProductsSent + first.ProductsSkipped, again.ProductsSkipped);
    }

    [Fact]
    public async Task A_released_price_is_received_once_and_approval_writes_it_to_Gestores()
    {
        var settings = sped.Settings();
        await Service.RequestProductsSendNowAsync(settings, CancellationToken.None);
        // Returns are fetched twice. The second fetch reports none new and two skipped, so both
        // released prices were received only once.
        await Service.RequestPriceReturnsNowAsync(settings, CancellationToken.None);
        var repeated = await Service.RequestPriceReturnsNowAsync(settings, CancellationToken.None);
        Assert.Equal((0, 2), (repeated.ProductsSent, repeated.ProductsSkipped));
        // Product 2's return awaiting review must move the price from 8.49 to 8.99 under its
        // catalog description.
        var row = (await Service.ListPriceReturnsAsync(settings, "10", "1", CancellationToken.None)).First(r => r.ProductCode == "2" && r.Status == "awaiting_review");
        Assert.Equal((8.49m, 8.99m, "FEIJAO CARIOCA 1KG"), (row.PreviousPrice, row.ReleasedPrice, row.ProductDescription));

        try
        {
            // A copy of the settings with ApplyReleasedProductPrices switched on makes approval
            // write the price to the main database.
            var approved = await Service.ApprovePriceReturnAsync(settings with { Pricing = settings.Pricing with { ApplyReleasedProductPrices = true } }, row.Id, CancellationToken.None);

            Assert.Equal("applied", approved.Status);
            Assert.Equal(8.99m, await BeansPriceAsync("select preco_venda from est_produto where id_produto = 100002"));
            // Once the return is applied, rejecting it throws, with a message containing Aplicado.
            var again = await Assert.ThrowsAsync<InvalidOperationException>(() => Service.RejectPriceReturnAsync(settings, row.Id, CancellationToken.None));
            Assert.Contains("Aplicado", again.Message);
        }
        finally
        {
            // The price is put back to 8.49 whether or not the assertions pass. "returning" gives
            // BeansPriceAsync a scalar to cast.
            await BeansPriceAsync("update est_produto set preco_venda = 8.49 where id_produto = 100002 returning preco_venda");
        }
    }

    [Fact]
    public async Task Approval_without_applying_waits_and_deleted_returns_leave_the_list()
    {
        var settings = sped.Settings();
        await Service.RequestProductsSendNowAsync(settings, CancellationToken.None);
        await Service.RequestPriceReturnsNowAsync(settings, CancellationToken.None);
        // Passing null for both filters lists returns from every branch and product.
        var ids = (await Service.ListPriceReturnsAsync(settings, null!, null!, CancellationToken.None)).Where(r => r.ProductCode == "1" && r.Status == "awaiting_review").Select(r => r.Id).ToArray();
        Assert.NotEmpty(ids);

        // A nonexistent id of -1 is added. It must count as requested and failed, while every real
        // id is approved and every returned item reads approved.
        var batch = await Service.ApprovePriceReturnsAsync(settings, [.. ids, -1], CancellationToken.None);
        Assert.Equal((ids.Length + 1, ids.Length, 1), (batch.Requested, batch.Approved, batch.Failed));
        Assert.All(batch.Items, item => Assert.Equal("approved", item.Status));
        var deleted = await Service.DeletePriceReturnsAsync(settings, ids, CancellationToken.None);
        Assert.Equal(ids.Length, deleted.Updated);
        Assert.DoesNotContain((await Service.ListPriceReturnsAsync(settings, null!, null!, CancellationToken.None)), r => ids.Contains(r.Id));
        // With pricing disabled, fetching returns throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.RequestPriceReturnsNowAsync(settings with { Pricing = settings.Pricing with { Enabled = false } }, CancellationToken.None));
    }

    /// <summary>
    /// Connects to the main database from environment variables and casts the single scalar to
    /// decimal, so the statement must return exactly one numeric value.
    /// </summary>
    private static async Task<decimal> BeansPriceAsync(string sql)
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = MivaNiaFactory.Env("GESTORES_HOST", "127.0.0.1"),
            Port = int.Parse(MivaNiaFactory.Env("GESTORES_PORT", "5432")),
            Database = MivaNiaFactory.Env("GESTORES_DB", "gestores"),
            Username = MivaNiaFactory.Env("GESTORES_USER", "garrobex"),
            Password = MivaNiaFactory.Env("GESTORES_PASSWORD", "garrobex"),
            Pooling = false
        };
        await using var db = new NpgsqlConnection(builder.ConnectionString);
        await db.OpenAsync();
        await using var command = new NpgsqlCommand(sql, db);
        return (decimal)(await command.ExecuteScalarAsync())!;
    }
}
