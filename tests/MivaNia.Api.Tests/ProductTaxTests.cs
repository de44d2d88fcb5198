/*
 * Tests the product tax services of the running app against live PostgreSQL data: the Gestores
 * catalog and the MonitorFiscal support database. Each test inserts a fresh product with a random
 * code in branch 1 and calls a service resolved from the host. It then reads the effect back with
 * one scalar SQL query through GestoresAsync or SupportAsync. All tests share the fixture's
 * databases, so assertions either filter by the new product code or compare a total against a
 * value captured before the test's own calls.
 */
using Microsoft.Extensions.DependencyInjection;
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Npgsql;

namespace MivaNia.Api.Tests;

/// <summary>
/// Tax normalization, product monitor, tax details, preferences and counters through the registered
/// services against the Gestores stand-in (each test makes its own product in branch 1's catalog).
/// </summary>
public sealed class ProductTaxTests(MivaNiaFactory factory) : IClassFixture<MivaNiaFactory>
{
    /// <summary>
    /// StartServer runs before every resolution, so Services is read from a started host whose
    /// settings and branches the tests then use.
    /// </summary>
    private T Get<T>() where T : notnull
    {
        factory.StartServer();
        return factory.Services.GetRequiredService<T>();
    }

    /// <summary>
    /// The settings service is resolved again on every access, so each call sees whatever Gestores
    /// connection the host currently holds.
    /// </summary>
    private GestoresConnectionSettingsDto Gestores => Get<IMonitorDataService>().GetSettings().Gestores;
    private IReadOnlyList<BranchMonitorDto> Branches => Get<IMonitorDataService>().GetBranches();

    [Fact]
    public async Task Normalization_links_the_product_to_ICMS_and_PIS_COFINS_rules_and_reuses_an_equal_rule()
    {
        var code = await NewProductAsync();
        var normalization = Get<IProductTaxNormalizationService>();
        // The aliquot is random so that an equal ICMS rule from an earlier run is unlikely, which
        // the CreatedRule assertion below relies on. For example, Next returning 1234 gives 10 +
        // 1.234 = 11.234, written as "11.234". The invariant culture keeps the dot, which both the
        // SQL comparison and decimal.Parse in Request expect.
        var aliquot = (10 + Random.Shared.Next(1, 9999) / 1000m).ToString(System.Globalization.CultureInfo.InvariantCulture);

        var result = await normalization.NormalizeAsync(Gestores, Request(code, aliquot), default);

        Assert.Equal(["ICMS", "PIS_COFINS"], result.Changes.Select(c => c.TaxType));
        Assert.True(result.Changes[0].CreatedRule);
        // trim_scale drops the trailing zeros of the stored numeric, so 11.234 compares equal to
        // the request's string. The 000, 5102 and 01 parts come from Request, and T is the ECF st
        // the normalization writes.
        Assert.Equal($"000|{aliquot}|5102|01|T", await GestoresAsync<string>("""
            select u.cst || '|' || trim_scale(u.aliq_icms) || '|' || u.cfop || '|' || f.cst_venda || '|' || e.st from est_produto p
            join cal_icms_uf u on u.id_calc_icms = p.id_calc_icms join fis_figura f on f.id_figura = p.id_figura
            join calc_icms_ecf e on e.id_calc_icms = p.id_calc_icms
            where p.cod_filial = 1 and p.cod_produto = @code::int
            """, ("code", code)));

        // A second product with the same aliquot must reuse the first product's ICMS rule: nothing
        // is created and the new id matches.
        var other = await NewProductAsync();
        var again = await normalization.NormalizeAsync(Gestores, Request(other, aliquot), default);
        Assert.All(again.Changes, change => Assert.False(change.CreatedRule));
        Assert.Equal(result.Changes[0].NewId, again.Changes[0].NewId);

        // Audit entries are read only after the outbox is delivered to the support database; the
        // two rows match the first product's two changes.
        await FiscalAuditOutbox.DeliverAsync(Gestores, "MonitorFiscal", default);
        Assert.Equal(2L, await SupportAsync<long>("select count(*) from monitor_audit_logs where action_type = 'product_tax_normalized' and product_code = @code", ("code", code)));

        var details = await Get<IProductTaxDetailsService>().GetAsync(Gestores, "1", code, default);
        // The details service labels the second rule "PIS/COFINS", while the normalization result
        // uses "PIS_COFINS".
        Assert.Equal(["ICMS", "PIS/COFINS"], details!.Rules.Select(r => r.TaxType));
        Assert.Contains(details.Rules[0].Conditions, c => c.Values.Values.Contains("000"));
    }

    [Fact]
    public async Task A_replaced_ICMS_rule_holds_one_row_per_operation_keeps_its_untouched_UF_rows_and_a_new_cBenef_is_catalogued()
    {
        var code = await NewProductAsync();
        // The old rule id is derived from the product code, e.g. 345678 gives 90345678. The SQL
        // uses it for cal_icms, for both cal_icms_uf rows (@id and @id + 1) and for calc_icms_ecf.
        // The product is found by 60000000 + code, the same id NewProductAsync inserts.
        var old = 90_000_000L + long.Parse(code);
        await GestoresAsync<object>("""
            insert into cal_icms (id_calc_icms, cod_calc_icms, cod_filial, desc_calc_icms, sit) values (@id, 1, 1, 'ICMS ANTIGO', 'A');
            insert into cal_icms_uf (id_calc_uf, cod_calc_uf, id_calc_icms, cod_filial, uf_origem, uf_destino, cfop, tipo, cst, aliq_icms, sit) values
                (@id, 1, @id, 1, 'SP', 'SP', '5405', 'V', '060', 0, 'A'), (@id + 1, 2, @id, 1, 'SP', 'RJ', '6102', 'V', '000', 12, 'A');
            insert into calc_icms_ecf (id_calc_ecf, cod_calc_ecf, id_calc_icms, cod_filial, st, uf_origem, cfop, cst, sit) values (@id, 1, @id, 1, 'F', 'SP', '5405', '060', 'A');
            update est_produto set id_calc_icms = @id where id_produto = 60000000 + @code::int;
            """, ("id", old), ("code", code));
        // The benefit code starts with "SP", the UF the catalog row is asserted to carry.
        var cbenef = "SP" + Random.Shared.Next(100000, 999999);
        var request = Request(code, (7 + Random.Shared.Next(1, 999) / 1000m).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Without PIS/COFINS only the ICMS rule and the cBenef are changed.
        request.PisCofins = null;
        request.Icms!.Cbenef = cbenef;

        var result = await Get<IProductTaxNormalizationService>().NormalizeAsync(Gestores, request, default);

        // The SP row (5405, CST 060) is replaced by the request's 5102, while the SP to RJ 6102
        // row is carried into the new rule unchanged. So the new rule holds RJ6102 and SP5102, one
        // row per operation.
        var icms = Assert.Single(result.Changes, c => c.FieldName == "id_calc_icms");
        Assert.Equal((old, true), (icms.OldId, icms.CreatedRule));
        Assert.Equal("RJ6102,SP5102", await GestoresAsync<string>("select string_agg(uf_destino || cfop, ',' order by uf_destino) from cal_icms_uf where id_calc_icms = @id", ("id", icms.NewId)));
        // The ECF row likewise becomes st T with CFOP 5102 instead of the old F/5405.
        Assert.Equal("T5102", await GestoresAsync<string>("select string_agg(st || cfop, ',') from calc_icms_ecf where id_calc_icms = @id", ("id", icms.NewId)));
        Assert.Contains(result.Changes, c => c.FieldName == "cbenef");
        Assert.Equal("SP", await GestoresAsync<string>("select uf from fis_codigo_beneficio where cbenef = @cbenef", ("cbenef", cbenef)));
    }

    [Fact]
    public async Task Normalization_refuses_a_request_without_taxes_or_with_a_wrong_code_size()
    {
        var normalization = Get<IProductTaxNormalizationService>();
        // A request with neither ICMS nor PIS/COFINS is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => normalization.NormalizeAsync(Gestores,
            new ProductTaxNormalizationRequestDto { CodFilialOperacional = 1, CodProduto = "1" }, default));
        var request = Request("1", "12");
        // A three-digit CFOP is refused; the valid request uses four digits.
        request.Icms!.Cfop = "510";
        await Assert.ThrowsAsync<ArgumentException>(() => normalization.NormalizeAsync(Gestores, request, default));
    }

    [Fact]
    public async Task Product_monitor_lists_products_with_return_state_and_the_dashboard_counts_them()
    {
        var code = await NewProductAsync();
        await Get<IProductTaxNormalizationService>().NormalizeAsync(Gestores, Request(code, "18"), default);
        // An applied cst return on top of the normalization makes both the condition and the ICMS
        // return status "corrected". PIS/COFINS has no return row, so its status is "no_return".
        await ReturnAsync(code, "cst", "applied", null);
        var monitor = Get<IProductMonitorService>();

        // The new code in the fifth argument narrows the list to this one product; the same
        // argument shape is used by the other listing calls.
        var list = await monitor.GetProductsAsync(Gestores, Branches, "1", null, code, null, null, null, null, null, null, null, false, false, 0, 50, default);

        var product = Assert.Single(list.Products);
        Assert.Equal(("corrected", "corrected", "no_return"), (product.Condition, product.IcmsReturnStatus, product.PisCofinsReturnStatus));
        Assert.Contains("000", product.IcmsDescription);
        Assert.Equal((1, 1), (list.Summary.Total, list.Summary.Corrected));
        Assert.Equal(code, (await monitor.GetProductAsync(Gestores, Branches, "1", code, default))!.Code);

        var dashboard = await monitor.GetTaxDashboardAsync(Gestores, Branches, "1", false, true, default);
        var icms = Assert.Single(dashboard.Topics, t => t.Key == "icms");
        // The dashboard totals include products from other tests, so only lower bounds are
        // checked.
        Assert.True(icms.Current.Correct >= 1 && icms.Current.Total >= icms.Current.Correct);
        Assert.Equal(["icms", "pis_cofins", "ibs_cbs", "ncm", "cest"], dashboard.CumulativeChanges.Select(c => c.Key));
    }

    [Fact]
    public async Task A_return_awaiting_review_marks_the_product_as_needing_review_with_its_message()
    {
        var code = await NewProductAsync();
        // The raw_item JSON carries the message that surfaces as ReviewMessage. md5(random())
        // gives each inserted row its own hash.
        await SupportAsync<object>("""
            insert into monitor_mixfiscal_product_returns (branch_id, branch_name, module, endpoint_name, product_code, field_name, status, raw_item, raw_item_hash)
            values ('1', 'Mercado Centro', 'descricao', 'Descricao', @code, 'descricao', 'needs_review', '{"mensagem": "Rever descricao"}'::jsonb, md5(random()::text))
            """, ("code", code));

        var list = await Get<IProductMonitorService>().GetProductsAsync(Gestores, Branches, "1", null, code, null, null, null, null, null, null, null, false, false, 0, 50, default);

        var product = Assert.Single(list.Products);
        Assert.Equal(("needs_review", 1), (product.Condition, list.Summary.NeedsReview));
        Assert.Contains("Rever descricao", product.ReviewMessage);
    }

    [Fact]
    public async Task A_failed_ICMS_return_without_CFOP_is_an_application_issue_with_guidance()
    {
        var code = await NewProductAsync();
        // The failure text names cal_icms_uf.cfop as missing. The topic rewrites it as a Gestores
        // missing-field message, and its details show the returned CST 060 that ReturnAsync
        // stores.
        await ReturnAsync(code, "cst", "failed", "Nao foi possivel cadastrar o detalhe de ICMS por UF: campo faltante cal_icms_uf.cfop (CFOP do detalhe ICMS).");
        var monitor = Get<IProductMonitorService>();

        var topics = await monitor.GetProductReturnTopicsAsync(Gestores, "1", code, null, default);
        var icms = Assert.Single(topics, t => t.Key == "icms");
        Assert.Equal("application_issue", icms.Status);
        Assert.StartsWith("Campo faltante no Gestores: cal_icms_uf.cfop", icms.Message);
        Assert.Contains(icms.Details, d => d.Contains("CST 060"));
        // Only an ICMS return exists, so the NCM topic reports "no_return".
        Assert.Equal("no_return", Assert.Single(topics, t => t.Key == "ncm").Status);

        // Filtering by "application_issue" still finds the product through its failed return.
        var issues = await monitor.GetProductsAsync(Gestores, Branches, "1", "application_issue", code, null, null, null, null, null, null, null, false, false, 0, 50, default);
        Assert.True(Assert.Single(issues.Products).HasApplicationIssue);
        var report = await monitor.GetApplicationIssuesReportAsync(Gestores, Branches, "1", "csv", default);
        Assert.Contains(code, System.Text.Encoding.UTF8.GetString(report.Content));
        var pdf = await monitor.GetApplicationIssuesReportAsync(Gestores, Branches, "1", "pdf", default);
        Assert.Equal(("application/pdf", ".pdf"), (pdf.ContentType, Path.GetExtension(pdf.FileName)));
        // The PDF is checked by its header and by at least one page object, read as Latin1 so the
        // bytes map one to one.
        Assert.StartsWith("%PDF", System.Text.Encoding.Latin1.GetString(pdf.Content));
        Assert.Matches(@"/Type\s*/Page\b", System.Text.Encoding.Latin1.GetString(pdf.Content));
        // A blank product code is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => monitor.GetProductReturnTopicsAsync(Gestores, "1", " ", null, default));
    }

    [Fact]
    public async Task A_do_not_send_preference_hides_the_product_and_is_audited()
    {
        var code = await NewProductAsync();
        var preferences = Get<IProductPreferenceService>();
        // The acknowledgement version is read first and passed back in the save.
        var acknowledgement = preferences.GetAcknowledgement();

        await preferences.SaveAsync(Gestores, new ProductSendPreferenceUpdateDto("1", "Mercado Centro", "12345678000195", code, "PRODUTO TAX", "", "", "",
            true, "fora de linha", "Maria Teste", true, acknowledgement.Version), default);

        Assert.True(Assert.Single(await preferences.GetAsync(Gestores, "1", default), p => p.ProductCode == code).DoNotSend);
        // Unlike the other listings, the second boolean here is true, and the do-not-send product
        // then does not appear.
        var shown = await Get<IProductMonitorService>().GetProductsAsync(Gestores, Branches, "1", null, code, null, null, null, null, null, null, null, false, true, 0, 50, default);
        Assert.Empty(shown.Products);
        Assert.NotEmpty(await preferences.GetAuditLogsAsync(Gestores, "1", code, null, 0, 10, default));
    }

    [Fact]
    public async Task Tax_counters_count_an_operation_once_and_feed_the_cumulative_changes()
    {
        var code = await NewProductAsync();
        var counters = Get<IProductTaxCounterService>();
        // The NCM total is captured before the test, because other products may already have
        // counted towards it.
        var before = await SupportAsync<long>("select coalesce(sum(correction_count), 0)::bigint from monitor_tax_correction_totals where branch_id = '1' and topic_key = 'ncm'");
        ProductTaxCounterChange[] changes = [new(code, "ncm", "10063021", "22021000"), new(code, "desc_produto", "A", "B")];

        await counters.RecordAsync(Gestores, "1", "op-" + code, changes, default);
        // The same operation id is recorded twice, yet the NCM total rises by one. The
        // desc_produto change adds nothing to the ncm topic.
        await counters.RecordAsync(Gestores, "1", "op-" + code, changes, default);

        Assert.Equal(before + 1, await SupportAsync<long>("select sum(correction_count)::bigint from monitor_tax_correction_totals where branch_id = '1' and topic_key = 'ncm'"));
        Assert.Equal("22021000", await SupportAsync<string>("select current_value from monitor_product_tax_last_changes where branch_id = '1' and product_code = @code and field_name = 'ncm'", ("code", code)));
        var dashboard = await Get<IProductMonitorService>().GetTaxDashboardAsync(Gestores, Branches, "1", false, true, default);
        Assert.Equal(before + 1, Assert.Single(dashboard.CumulativeChanges, c => c.Key == "ncm").Count);

        var pair = await NewProductAsync();
        ProductTaxCounterChange[] both = [new(pair, "ncm", "10063021", "22021000"), new(pair, "cod_ncm", "10063021", "22021000")];
        await counters.RecordAsync(Gestores, "1", "op-" + pair, both, default);
        await counters.RecordAsync(Gestores, "1", "op-" + pair, both, default);
        // Trace: B before, B + 1 after the first pair of calls, then B + 3. So the ncm and cod_ncm
        // changes of one operation each add one, and the repeated operation adds nothing.
        Assert.Equal(before + 3, await SupportAsync<long>("select sum(correction_count)::bigint from monitor_tax_correction_totals where branch_id = '1' and topic_key = 'ncm'"));
    }

    [Fact]
    public async Task LC224_preview_lists_products_by_NCM_prefix_and_apply_marks_them_unless_excepted()
    {
        var code = await NewProductAsync();
        // An eight-digit NCM starting with 9, set on the product only.
        var ncm = "9" + Random.Shared.Next(1000000, 9999999);
        await GestoresAsync<object>("update est_produto set ncm = @ncm where cod_filial = 1 and cod_produto = @code::int", ("ncm", ncm), ("code", code));
        var lc224 = Get<ILc224NcmService>();

        // The preview takes the prefix formatted with a dot, e.g. "9123.45", while apply below
        // takes the plain six digits. Branch "2" resolves to catalog branch 1.
        var preview = await lc224.PreviewAsync(Gestores, new Lc224PreviewRequestDto($"{ncm[..4]}.{ncm[4..6]}", null, "2"), default);
        Assert.Equal((1, "mark_yes"), (preview.CodFilialCadastro, Assert.Single(preview.Products).Status));
        // A fingerprint that does not match the preview is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => lc224.ApplyAsync(Gestores, new Lc224ApplyRequestDto(ncm[..6], null, "2", "stale"), default));

        var applied = await lc224.ApplyAsync(Gestores, new Lc224ApplyRequestDto(ncm[..6], null, "2", preview.Fingerprint), default);
        Assert.Equal((1, 0), (applied.MarkedYes, applied.MarkedNoException));
        // Marking yes stores "S" in participa_lei_224_2025, replacing the "N" from
        // NewProductAsync.
        Assert.Equal("S", await GestoresAsync<string>("select participa_lei_224_2025 from est_produto where cod_filial = 1 and cod_produto = @code::int", ("code", code)));

        // Passing the product's full NCM as the exception marks it no instead of yes.
        var excepted = await lc224.ApplyAsync(Gestores, new Lc224ApplyRequestDto(ncm[..6], ncm, "1"), default);
        Assert.Equal((0, 1), (excepted.MarkedYes, excepted.MarkedNoException));
        await Assert.ThrowsAsync<ArgumentException>(() => lc224.PreviewAsync(Gestores, new Lc224PreviewRequestDto(" ", null), default));
    }

    [Fact]
    public async Task Review_snapshot_replaces_the_branch_photograph_and_reads_it_with_the_catalog_product()
    {
        var code = await NewProductAsync();
        var snapshots = Get<IMixFiscalReviewSnapshotService>();
        var branch = new BranchIntegrationSettingsDto("1", "Mercado Centro", "12.345.678/0001-95", "SP", "", true, "producao", "", "");
        var raw = System.Text.Json.JsonSerializer.SerializeToElement(new { cod_item = code, mensagem = "Descricao generica" });
        // Only the needs_review record for the new product is expected among the current items;
        // the second record, for product "1", is return_received.
        MixFiscalNormalizedReturnRecord[] records = [new("1", "Mercado Centro", "12345678000195", "", "descricao", "Rever descricao", code, "descricao", "needs_review", null, null, raw),
            new("1", "Mercado Centro", "12345678000195", "", "ncm_cest", "NCM", "1", "ncm", "return_received", null, "22021000", raw)];

        await snapshots.ReplaceBranchSnapshotAsync(Gestores, branch, records, default);

        var item = Assert.Single(await snapshots.GetCurrentItemsAsync(Gestores, "1", default)).Value;
        // The description comes from the catalog row and the error from the raw item's mensagem.
        Assert.Equal((code, "PRODUTO TAX", "Descricao generica"), (item.ProductCode, item.Description, item.Error));
        Assert.Equal(1, Assert.Single((await snapshots.GetSummaryAsync(Gestores, "12345678000195", default)).Branches).PendingItems);
        Assert.Contains(code, System.Text.Encoding.UTF8.GetString((await snapshots.GetReportAsync(Gestores, null, default)).Content));

        // Replacing with an empty set clears the branch's snapshot.
        await snapshots.ReplaceBranchSnapshotAsync(Gestores, branch, [], default);
        Assert.Empty(await snapshots.GetCurrentItemsAsync(Gestores, "1", default));
    }

    [Fact]
    public async Task Product_image_is_the_first_catalog_photo_with_the_type_its_bytes_show()
    {
        var code = await NewProductAsync();
        // The photo row points at the product by the same derived id, 60000000 + code, and holds
        // ten bytes.
        await GestoresAsync<object>("""
            insert into est_produto_foto (id_foto, cod_foto, cod_filial, id_produto, foto)
            values (60000000 + @code::int, 1, 1, 60000000 + @code::int, decode('89504e470d0a1a0a0000', 'hex'))
            """, ("code", code));
        var images = Get<IProductImageService>();

        // The image is requested through branch "2", which finds branch 1's catalog product.
        var image = await images.GetAsync(Gestores, "2", code, default);

        Assert.Equal(("image/png", 10), (image!.ContentType, image.Content.Length));
        // An unknown product yields null, while a non-numeric branch below throws.
        Assert.Null(await images.GetAsync(Gestores, "1", "999999999", default));
        await Assert.ThrowsAsync<ArgumentException>(() => images.GetAsync(Gestores, "x", code, default));
    }

    /// <summary>
    /// The base request is SP to SP, CFOP 5102, CST 000 with PIS/COFINS CST 01. Tests change single
    /// fields of it before calling the service.
    /// </summary>
    private static ProductTaxNormalizationRequestDto Request(string code, string aliquot) => new()
    {
        CodFilialOperacional = 1,
        CodProduto = code,
        Icms = new ProductIcmsTaxDto { UfOrigem = "SP", UfDestino = "SP", Cfop = "5102", Tipo = "V", Cst = "000", AliqIcms = decimal.Parse(aliquot, System.Globalization.CultureInfo.InvariantCulture) },
        PisCofins = new ProductPisCofinsTaxDto { CstVenda = "01", AliqPis = 1.65m, AliqCofins = 7.6m, CstCompraJ = "50" },
        Source = "teste"
    };

    /// <summary>
    /// A return row with previous value 000 and returned value 060. A null message is sent as
    /// DBNull, because an ADO.NET parameter value cannot be null.
    /// </summary>
    private Task<object> ReturnAsync(string code, string field, string status, string? message) => SupportAsync<object>("""
        insert into monitor_mixfiscal_product_returns (branch_id, branch_name, module, endpoint_name, product_code, field_name, previous_value,
            returned_value, raw_item, raw_item_hash, application_status, application_message, received_at)
        values ('1', 'Mercado Centro', 'icms_saida', 'ICMS saida', @code, @field, '000', '060', '{}'::jsonb, md5(random()::text), @status, @message, now())
        """, ("code", code), ("field", field), ("status", status), ("message", (object?)message ?? DBNull.Value));

    private async Task<string> NewProductAsync()
    {
        // Codes fall in 200000 to 899999. The id is 60_000_000 + code, so 345678 becomes id
        // 60345678 with barcode 789345678 and NCM 10063021.
        var code = Random.Shared.Next(200000, 900000);
        await GestoresAsync<object>("""
            insert into est_produto (id_produto, cod_filial, cod_produto, desc_produto, cod_barra, ncm, participa_lei_224_2025, sit, inativo)
            values (@id, 1, @code, 'PRODUTO TAX', '789' || @code, '10063021', 'N', 'A', 'N')
            """, ("id", 60_000_000 + code), ("code", code));
        return code.ToString();
    }

    private Task<T> GestoresAsync<T>(string sql, params (string, object)[] parameters) =>
        ScalarAsync<T>(DatabaseConnectionStrings.Gestores(Gestores), sql, parameters);

    private Task<T> SupportAsync<T>(string sql, params (string, object)[] parameters) =>
        ScalarAsync<T>(DatabaseConnectionStrings.Support(Gestores, "MonitorFiscal", 30), sql, parameters);

    private static async Task<T> ScalarAsync<T>(string connectionString, string sql, (string Name, object Value)[] parameters)
    {
        await using var db = new NpgsqlConnection(connectionString);
        await db.OpenAsync();
        await using var command = new NpgsqlCommand(sql, db);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        // A statement that returns no row gives null, which becomes default(T), so inserts and
        // updates can go through the same helper as object.
        return (T)(await command.ExecuteScalarAsync() ?? default(T)!);
    }
}
