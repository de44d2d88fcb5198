/*
 * Tests how MixFiscal returns are applied to catalog products, using a SpedFactory host whose
 * services are resolved directly. Returns are either built in memory as normalized records or
 * inserted as pending rows in the support database, then handed to the return application service.
 * Their effect is read back from Gestores and support tables with scalar SQL. Every product code
 * is collected in _codes, and DisposeAsync deletes those products, branch 41's rules and
 * registration, and their return and counter rows. Tests on branch 41 first register it and add it
 * to a copy of the settings.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Npgsql;

namespace MivaNia.Api.Tests;

/// <summary>
/// MixFiscal returns read from the MixFiscal stand-in and applied to products of the Gestores stand-in
/// through the registered services (each test makes its own product in branch 1's catalog).
/// </summary>
public sealed class ReturnApplicationTests(SpedFactory mix) : IClassFixture<SpedFactory>, IAsyncLifetime
{
    /// <summary>
    /// Starts with the unknown code "999999" so the return rows that test writes for it are deleted
    /// too.
    /// </summary>
    private readonly List<string> _codes = ["999999"];
    private T Get<T>() where T : notnull => mix.App.Services.GetRequiredService<T>();
    private IReadOnlyList<BranchMonitorDto> Branches => Get<IMonitorDataService>().GetBranches();
    private static readonly string Cnpj = "12345678000195";

    [Fact]
    public async Task Pending_return_is_applied_to_the_product_tax_rows()
    {
        var settings = await OwnCatalogBranchAsync();
        // The lease on "mixfiscal:catalog-sync" is held until the test ends, so the application
        // runs while this test owns that key.
        using var lease = await Get<IMixFiscalCommunicationCoordinator>().WaitAsync("mixfiscal:catalog-sync", default);
        var code = await PendingIcmsReturnAsync();

        // ApplyPendingAsync reads the pending rows stored for branch "41" and applies them.
        var result = await Get<IProductReturnApplicationService>().ApplyPendingAsync(settings, Branches, "41", default);

        var item = Assert.Single(result.Items, i => i.ProductCode == code);
        Assert.True(item.Status == "applied", item.Message);
        await AssertAppliedAsync(code);
    }

    [Fact]
    public async Task ICMS_rule_changed_by_a_return_is_counted_in_the_cumulative_totals()
    {
        var settings = await OwnCatalogBranchAsync();
        using var lease = await Get<IMixFiscalCommunicationCoordinator>().WaitAsync("mixfiscal:catalog-sync", default);
        await PendingIcmsReturnAsync();

        await Get<IProductReturnApplicationService>().ApplyPendingAsync(settings, Branches, "41", default);

        // Exactly one ICMS correction is expected, because DisposeAsync removes branch 41's totals
        // after each test.
        Assert.Equal(1, await SupportAsync<int>("select correction_count from monitor_tax_correction_totals where branch_id = '41' and topic_key = 'icms'"));
    }

    [Fact]
    public async Task A_CSOSN_only_ICMS_return_is_applied_on_a_Simples_Nacional_branch()
    {
        var settings = await OwnCatalogBranchAsync();
        using var lease = await Get<IMixFiscalCommunicationCoordinator>().WaitAsync("mixfiscal:catalog-sync", default);
        var (code, ean) = await NewProductAsync(41);

        var result = await Get<IProductReturnApplicationService>().ApplyAsync(settings, Branches,
            [Record(code, "icms_saida", "csosn", "500", ean) with { BranchId = "41", BranchName = "Loja Retorno", BranchCnpj = "11222333000181" }], default);

        var item = Assert.Single(result.Items);
        Assert.True(item.Status == "applied", item.Message);
    }

    [Fact]
    public async Task Recovery_worker_applies_pending_returns_after_start_up()
    {
        var settings = await OwnCatalogBranchAsync();
        var code = await PendingIcmsReturnAsync();
        // The worker is built with Configured in place of the monitor data service, so it sees
        // settings that include branch 41.
        var worker = Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<ProductReturnRecoveryWorker>(
            mix.App.Services, new Configured(Get<IMonitorDataService>(), settings));

        await worker.StartAsync(default);
        // Polls every 500 ms, up to 60 times (30 seconds), until all three field rows are applied,
        // then stops the worker.
        for (var i = 0; i < 60 && await AppliedAsync(code) < 3; i++) await Task.Delay(500);
        await worker.StopAsync(default);

        await AssertAppliedAsync(code);
    }

    /// <summary>These returns go to branch 41, a catalog of its own (Simples Nacional, RJ).</summary>
    private async Task<IntegrationSettingsDto> OwnCatalogBranchAsync()
    {
        // on conflict do nothing lets every test call this again. The seg_tabela rows start the
        // sequence at 0 for the three ICMS tables.
        await GestoresAsync<object>("""
            insert into cad_filiais (cod_filial, fantasia, razao_social, cnpj, cidade, uf, crt, sit) values (41, 'Loja Retorno', 'Loja Retorno Ltda', '11.222.333/0001-81', 'Rio de Janeiro', 'RJ', '1', 'A') on conflict do nothing;
            insert into seg_tabela (cod_filial, tabela, seq) select 41, t, 0 from unnest(array['cal_icms', 'cal_icms_uf', 'calc_icms_ecf']) t on conflict do nothing;
            """);
        var settings = mix.Settings();
        // Branch 41 is appended to a copy of the fixture settings; the stored settings are left
        // unchanged.
        return settings with { Branches = [.. settings.Branches, new BranchIntegrationSettingsDto("41", "Loja Retorno", "11222333000181", "RJ", "", true, "producao", "", "")] };
    }

    private async Task<string> PendingIcmsReturnAsync()
    {
        var (code, ean) = await NewProductAsync(41);
        // All three rows share one raw JSON item and each row carries one field: CST 020, aliquot
        // 18 and reduction 33.33.
        var raw = JsonSerializer.Serialize(new { cod_item = code, prod_ean = ean, cst = "020", aliq_icms = "18", aliq_reducao = "33.33" });
        foreach (var (field, value) in new[] { ("cst", "020"), ("aliq_icms", "18"), ("aliq_reducao", "33.33") })
            await SupportAsync<object>("""
                insert into monitor_mixfiscal_product_returns (branch_id, branch_name, branch_cnpj, scenario_code, module, endpoint_name,
                    product_code, field_name, returned_value, raw_item, raw_item_hash, application_status, received_at)
                values ('41', 'Loja Retorno', '11222333000181', '', 'icms_saida', 'ICMS saida', @code, @field, @value, @raw::jsonb, md5(random()::text), 'pending', now())
                """, ("code", code), ("field", field), ("value", value), ("raw", raw));
        return code;
    }

    private async Task AssertAppliedAsync(string code)
    {
        // limit 1 reads a single cal_icms_uf row of the product's rule, which must hold CST 020
        // and aliquot 18.
        Assert.Equal("020|18", await GestoresAsync<string>("""
            select u.cst || '|' || trim_scale(u.aliq_icms) from est_produto p join cal_icms_uf u on u.id_calc_icms = p.id_calc_icms
            where p.cod_filial = 41 and p.cod_produto = @code::int limit 1
            """, ("code", code)));
        // Three applied rows, one per field inserted by PendingIcmsReturnAsync.
        Assert.Equal(3L, await AppliedAsync(code));
    }

    private Task<long> AppliedAsync(string code) =>
        SupportAsync<long>("select count(*) from monitor_mixfiscal_product_returns where product_code = @code and application_status = 'applied'", ("code", code));

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>The seeded store stays as other tests expect it: this test's products, branch 41 and their returns go.</summary>
    public async Task DisposeAsync()
    {
        // id_produto >= 50000000 limits the delete to rows this class inserted. Rule detail rows
        // are deleted before the cal_icms rows they point to, and calc_icms_ecf only when
        // to_regclass finds that table.
        await GestoresAsync<object>("""
            delete from est_produto where cod_produto = any(@codes::int[]) and id_produto >= 50000000;
            delete from cal_icms_uf where cod_filial = 41; do $$ begin if to_regclass('calc_icms_ecf') is not null then delete from calc_icms_ecf where cod_filial = 41; end if; end $$;
            delete from cal_icms where cod_filial = 41;
            delete from seg_tabela where cod_filial = 41; delete from cad_filiais where cod_filial = 41;
            """, ("codes", _codes.ToArray()));
        await SupportAsync<object>("""
            delete from monitor_mixfiscal_product_returns where product_code = any(@codes);
            delete from monitor_product_tax_last_changes where branch_id = '1' and product_code = '' and field_name = 'cst_ean';
            delete from monitor_tax_correction_state where branch_id = '41'; delete from monitor_tax_correction_totals where branch_id = '41'; delete from monitor_product_tax_last_changes where branch_id = '41';
            """, ("codes", _codes.ToArray()));
    }

    /// <summary>The monitor's data with branch 41 enabled in its settings (the worker runs only for enabled branches).</summary>
    private sealed class Configured(IMonitorDataService inner, IntegrationSettingsDto settings) : IMonitorDataService
    {
        /// <summary>
        /// Only the settings are replaced; every other member passes through to the real service.
        /// </summary>
        public IntegrationSettingsDto GetSettings() => settings;
        public DashboardSummaryDto GetSummary() => inner.GetSummary();
        public IReadOnlyList<BranchMonitorDto> GetBranches() => inner.GetBranches();
        public IReadOnlyList<QueueStatusDto> GetQueues() => inner.GetQueues();
        public IReadOnlyList<IntegrationEventDto> GetEvents() => inner.GetEvents();
        public ProductMonitorResponseDto GetProducts() => inner.GetProducts();
        public IntegrationSettingsDto SaveSettings(IntegrationSettingsDto value) => inner.SaveSettings(value);
        public void ReplaceBranches(IReadOnlyList<BranchMonitorDto> branches) => inner.ReplaceBranches(branches);
    }

    [Fact]
    public async Task Check_now_reads_each_module_and_hands_its_pages_to_the_application()
    {
        var (code, ean) = await NewProductAsync();
        // The MixFiscal data file gets one ncm_cest return for the new product. Its punctuated
        // values are expected in the catalog as 2202.10.00 to 22021000 and 03.007.00 to 0300700.
        await File.WriteAllTextAsync(mix.Data, JsonSerializer.Serialize(new
        {
            token = SpedFactory.Token,
            retornos = new { ncm_cest = new[] { new { cod_item = code, prod_ean = ean, cnpj_empresa = Cnpj, ncm = "2202.10.00", cest = "03.007.00" } } }
        }));
        var settings = mix.Settings();
        var applied = new List<ProductReturnApplicationResultDto>();

        // Each page of records the check reads is passed to the callback, which applies it and
        // keeps the result.
        var check = await Get<IMixFiscalReturnCheckService>().CheckNowAsync(settings, "1", default, async (branch, endpoint, records, token) =>
            applied.Add(await Get<IProductReturnApplicationService>().ApplyAsync(settings, Branches, records, token)));

        // Five reads succeed and none fail, yet only one page holds a record, so exactly one
        // application result is expected.
        Assert.Equal((5, 0), (check.Check.Successes, check.Check.Failures));
        Assert.Equal("applied", Assert.Single(Assert.Single(applied).Items).Status);
        Assert.Equal("22021000|0300700", await GestoresAsync<string>("select ncm || '|' || cest from est_produto where cod_filial = 1 and cod_produto = @code::int", ("code", code)));
        // The applied change must also leave an outbox row whose payload mentions the product
        // code.
        Assert.True(await GestoresAsync<long>("select count(*) from mivania_fiscal_outbox where payload::text like '%' || @code || '%'", ("code", code)) > 0);
        // Checks are counted only within the last minute, so older runs do not inflate the count.
        Assert.True(await SupportAsync<long>("select count(*) from monitor_mixfiscal_return_checks where branch_id = '1' and checked_at > now() - interval '1 minute' and success") >= 5);
    }

    [Fact]
    public async Task Unknown_products_and_unproven_IBS_CBS_stay_pending_and_an_EAN_mismatch_is_retried()
    {
        var (code, ean) = await NewProductAsync();
        var (other, _) = await NewProductAsync();
        // Three cases: a code missing from the catalog, an IBS/CBS return with no further proof,
        // and a product whose EAN differs from the record's.
        var records = new[]
        {
            Record("999999", "ncm_cest", "ncm", "22021000", "7890000000001"),
            Record(code, "ibs_cbs", "cst_ibs_cbs", "000", ean),
            Record(other, "ncm_cest", "ncm", "22021000", "7890000000002"),
        };

        var result = await Get<IProductReturnApplicationService>().ApplyAsync(mix.Settings(), Branches, records, default);

        Assert.Contains("nao existe na filial de cadastro", Assert.Single(result.Items, i => i.ProductCode == "999999").Message);
        var ibs = Assert.Single(result.Items, i => i.ProductCode == code);
        Assert.Equal(("skipped", true), (ibs.Status, ibs.Message.Contains("produto mantido pendente")));
        Assert.Equal("failed", Assert.Single(result.Items, i => i.ProductCode == other).Status);
        // The EAN mismatch fails now but its stored row is left as "retry", and the product's NCM
        // keeps the original 10063021.
        Assert.Equal("retry", await SupportAsync<string>("select application_status from monitor_mixfiscal_product_returns where product_code = @code order by id desc limit 1", ("code", other)));
        Assert.Equal("10063021", await GestoresAsync<string>("select ncm from est_produto where cod_filial = 1 and cod_produto = @code::int", ("code", other)));
    }

    [Fact]
    public async Task Each_scenario_group_of_a_product_keeps_its_own_outcome()
    {
        var (code, ean) = await NewProductAsync();

        // The IBS/CBS record gets scenario "2", so the two modules form separate groups. Each row
        // keeps its own outcome: ncm_cest applied, ibs_cbs skipped.
        await Get<IProductReturnApplicationService>().ApplyAsync(mix.Settings(), Branches,
            [Record(code, "ncm_cest", "ncm", "22021000", ean), Record(code, "ibs_cbs", "cst_ibs_cbs", "000", ean) with { ScenarioCode = "2" }], default, catalogIdentityValidated: true);

        Assert.Equal("ibs_cbs:skipped ncm_cest:applied", await SupportAsync<string>(
            "select string_agg(module || ':' || application_status, ' ' order by module) from monitor_mixfiscal_product_returns where product_code = @code", ("code", code)));
    }

    [Fact]
    public async Task ICMS_entrada_CST_becomes_the_branch_cest_ean()
    {
        var (code, ean) = await NewProductAsync();

        // An ICMS entrada CST of 60 is reported as the ICMS_ENTRADA field. It is stored for branch
        // 1 with an empty product code under cst_ean.
        var result = await Get<IProductReturnApplicationService>().ApplyAsync(mix.Settings(), Branches, [Record(code, "icms_entrada", "cst", "60", ean)], default);

        Assert.Equal(["icms_entrada:ICMS_ENTRADA"], Assert.Single(result.Items).AppliedFields);
        Assert.Equal("60", await SupportAsync<string>("select current_value from monitor_product_tax_last_changes where branch_id = '1' and product_code = '' and field_name = 'cst_ean'"));
    }

    /// <summary>
    /// Builds a branch 1 record using the module name as both module and endpoint. The raw item
    /// holds cod_item, prod_ean and the returned field, e.g. {"ncm": "22021000"}.
    /// </summary>
    private static MixFiscalNormalizedReturnRecord Record(string code, string module, string field, string value, string ean) =>
        new("1", "Mercado Centro", Cnpj, "", module, module, code, field, "return_received", null, value,
            JsonSerializer.SerializeToElement(new Dictionary<string, string> { ["cod_item"] = code, ["prod_ean"] = ean, [field] = value }));

    private async Task<(string Code, string Ean)> NewProductAsync(int branch = 1)
    {
        var code = Random.Shared.Next(200000, 900000);
        // The EAN is "789" followed by ten digits, thirteen characters in all.
        var ean = "789" + Random.Shared.NextInt64(1_000_000_000L, 9_999_999_999L);
        await GestoresAsync<object>("""
            insert into est_produto (id_produto, cod_filial, cod_produto, desc_produto, cod_barra, ncm, participa_lei_224_2025, sit, inativo)
            values (@id, @branch, @code, 'PRODUTO RETORNO', @ean, '10063021', 'N', 'A', 'N')
            """, ("id", 50_000_000 + code), ("branch", branch), ("code", code), ("ean", ean));
        // The code is stored so DisposeAsync can delete the product and its returns.
        _codes.Add(code.ToString());
        return (code.ToString(), ean);
    }

    private Task<T> GestoresAsync<T>(string sql, params (string, object)[] parameters) =>
        ScalarAsync<T>(DatabaseConnectionStrings.Gestores(Get<IMonitorDataService>().GetSettings().Gestores), sql, parameters);

    private Task<T> SupportAsync<T>(string sql, params (string, object)[] parameters) =>
        ScalarAsync<T>(DatabaseConnectionStrings.Support(Get<IMonitorDataService>().GetSettings().Gestores, "MonitorFiscal", 30), sql, parameters);

    private static async Task<T> ScalarAsync<T>(string connectionString, string sql, (string Name, object Value)[] parameters)
    {
        await using var db = new NpgsqlConnection(connectionString);
        await db.OpenAsync();
        await using var command = new NpgsqlCommand(sql, db);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        // Null from a statement without a row becomes default(T), which lets deletes and inserts
        // share this helper.
        return (T)(await command.ExecuteScalarAsync() ?? default(T)!);
    }
}
