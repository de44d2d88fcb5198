/*
 * Integration tests that drive the api/monitor HTTP routes of the running program and check their
 * answers against rows seeded directly into the main database and the MonitorFiscal support
 * database through Npgsql. Each test that writes seeds its own rows, keyed by a returned id or a
 * random branch or product code, and deletes them in a finally block, so the shared databases end
 * with their earlier contents. Tests that change stored settings run inside
 * KeepingStoredSettingsAsync, which snapshots the single settings row and writes it back
 * afterwards. The second class uses another host, retries its posts while the shared lease is busy
 * or the connection drops, and polls activity routes until background work ends.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using MivaNia.Api.Services;
using Npgsql;

namespace MivaNia.Api.Tests;

/// <summary>
/// The api/monitor routes through the built program against the Gestores stand-in and its support
/// database MonitorFiscal.
/// </summary>
public sealed class MonitorTests(MivaNiaFactory factory) : IClassFixture<MivaNiaFactory>
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test but shares the factory, so Start runs
    /// once per test against the same factory before any request is sent.
    /// </summary>
    private readonly HttpClient _client = Start(factory);

    private static HttpClient Start(MivaNiaFactory factory)
    {
        factory.StartServer();
        return factory.CreateClient();
    }

    /// <summary>
    /// Every monitor read goes through here: the path is appended to /api/monitor/ and the body is
    /// parsed as a JsonElement. GetFromJsonAsync throws on a non-success status, so a failing route
    /// fails the test instead of returning an error body.
    /// </summary>
    private Task<JsonElement> GetAsync(string path) => _client.GetFromJsonAsync<JsonElement>("/api/monitor/" + path);

    [Fact]
    public async Task Summary_branches_queues_events_and_activity_answer_from_the_monitor()
    {
        // The summary status is only required to be non-empty, branch "1" must appear among the
        // branch ids, and an activity key that nothing runs under must report idle.
        Assert.False(string.IsNullOrEmpty((await GetAsync("summary")).GetProperty("status").GetString()));
        Assert.Contains("1", (await GetAsync("branches")).EnumerateArray().Select(b => b.GetProperty("id").GetString()));
        Assert.Equal("idle", (await GetAsync("activity/nothing-running")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Queues_count_the_support_tables_and_events_read_the_communication_log()
    {
        // Maps each queue name to an array of pending, processedToday and failed, so the counts
        // can be compared by position before and after seeding.
        async Task<Dictionary<string, int[]>> QueuesAsync() => (await GetAsync("queues")).EnumerateArray().ToDictionary(
            q => q.GetProperty("name").GetString()!,
            q => new[] { q.GetProperty("pending").GetInt32(), q.GetProperty("processedToday").GetInt32(), q.GetProperty("failed").GetInt32() });
        // Counts are read before seeding, so the assertions compare changes rather than absolute
        // values in a database that other tests also write to.
        var before = await QueuesAsync();
        // A finished send with status sent and finished_at of now() is expected to raise the send
        // queue's processed-today count by one.
        var sendId = await SupportAsync("insert into monitor_send_requests (request_type, status, finished_at) values ('queue-test', 'sent', now()) returning id");
        // A rejected entry document for branch 1 is expected to raise the entry-notes queue's
        // failed count by one.
        var noteId = await SupportAsync("insert into monitor_fiscal_entry_documents (branch_id, access_key, workflow_status, raw_json) values ('1', 'queue-test', 'rejected', '{}') returning id");
        // occurred_at is set an hour ahead so this event sorts first in the events list read
        // below, ahead of any event logged by other tests.
        var eventId = await SupportAsync("insert into monitor_communication_events (event_key, system_name, direction, status, title, detail, branch_id, branch_name, occurred_at) values ('queue-test', 'Teste', 'Monitor', 'failed', 'Fila de teste', 'detalhe', '1', 'Matriz', now() + interval '1 hour') returning id");
        try
        {
            var after = await QueuesAsync();
            // The queue route must report exactly four queues.
            Assert.Equal(4, after.Count);
            // Send queue: pending and failed unchanged, processedToday up by one.
            Assert.Equal([before["Envios MixFiscal"][0], before["Envios MixFiscal"][1] + 1, before["Envios MixFiscal"][2]], after["Envios MixFiscal"]);
            // Entry-notes queue: pending and processedToday unchanged, failed up by one.
            Assert.Equal([before["Entrada de notas"][0], before["Entrada de notas"][1], before["Entrada de notas"][2] + 1], after["Entrada de notas"]);
            var latest = (await GetAsync("events"))[0];
            // The newest event must echo the seeded row's branch_name, title, detail and status
            // under the names branch, title, detail and state.
            Assert.Equal(["Matriz", "Fila de teste", "detalhe", "failed"], new[] { "branch", "title", "detail", "state" }.Select(p => latest.GetProperty(p).GetString()));
        }
        finally
        {
            // Cleanup runs even when an assertion fails and removes only the three rows this test
            // inserted, each by its returned id.
            await SupportAsync("delete from monitor_send_requests where id = @id", ("id", sendId!));
            await SupportAsync("delete from monitor_fiscal_entry_documents where id = @id", ("id", noteId!));
            await SupportAsync("delete from monitor_communication_events where id = @id", ("id", eventId!));
        }
    }

    [Fact]
    public Task Bootstrap_checks_gestores_logs_the_check_and_validate_refuses_a_wrong_password() => KeepingStoredSettingsAsync(async () =>
    {
        // The bootstrap call must report a live database connection and leave a 'Validacao da
        // conexao' entry in the communication log, checked next across all branches.
        var status = await GetAsync("bootstrap");
        Assert.True(status.GetProperty("gestoresConnected").GetBoolean());
        var logged = await GetAsync("communications?branchId=all");
        Assert.Contains(logged.EnumerateArray(), e => e.GetProperty("title").GetString() == "Validacao da conexao");

        // The gestores block from the settings route is posted back unchanged and must validate
        // with 200. A copy that differs only in its password must be refused with 400.
        var gestores = (await GetAsync("settings")).GetProperty("gestores");
        Assert.Equal(HttpStatusCode.OK, (await _client.PostAsJsonAsync("/api/monitor/bootstrap/validate", gestores)).StatusCode);
        // Round-tripping through a dictionary makes the JsonElement editable, so one property can
        // be replaced while the rest are kept.
        var wrong = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(gestores.GetRawText())!;
        wrong["password"] = JsonSerializer.SerializeToElement("wrong-password");
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync("/api/monitor/bootstrap/validate", wrong)).StatusCode);

        // Clearing with branchId=all must delete at least the entry logged above, so deleted is
        // above zero.
        var cleared = await _client.DeleteFromJsonAsync<JsonElement>("/api/monitor/communications?branchId=all");
        Assert.True(cleared.GetProperty("deleted").GetInt32() > 0);
    });

    [Fact]
    public Task Refresh_saves_the_posted_branch_switches_and_settings_read_them_back_redacted() => KeepingStoredSettingsAsync(async () =>
    {
        // Settings are read, edited as dictionaries and posted whole, so every field except branch
        // 2's switch and token keeps its current value.
        var settings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>((await GetAsync("settings")).GetRawText())!;
        var branches = settings["branches"].EnumerateArray()
            .Select(b => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(b.GetRawText())!)
            .ToArray();
        // Single fails the test unless exactly one branch has id "2".
        var branch2 = branches.Single(b => b["branchId"].GetString() == "2");
        branch2["enabled"] = JsonSerializer.SerializeToElement(true);
        branch2["tokenAlias"] = JsonSerializer.SerializeToElement("token-filial-2");
        settings["branches"] = JsonSerializer.SerializeToElement(branches);

        var response = await _client.PostAsJsonAsync("/api/monitor/branches/refresh", settings);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The stored row is read straight from the database. The token must be saved with a dp:v1:
        // prefix rather than as the plain text that was posted.
        var stored = (await factory.StoredSettingsAsync()).GetProperty("branches").EnumerateArray().Single(b => b.GetProperty("branchId").GetString() == "2");
        Assert.True(stored.GetProperty("enabled").GetBoolean());
        Assert.StartsWith("dp:v1:", stored.GetProperty("tokenAlias").GetString());
        // settings/current must report the switch as on but must not echo the posted token text.
        var current = (await GetAsync("settings/current")).GetProperty("branches").EnumerateArray().Single(b => b.GetProperty("branchId").GetString() == "2");
        Assert.True(current.GetProperty("enabled").GetBoolean());
        Assert.NotEqual("token-filial-2", current.GetProperty("tokenAlias").GetString());
    });

    [Fact]
    public async Task Diagnostics_read_each_branch_and_the_MixFiscal_lease()
    {
        var diagnostics = await GetAsync("diagnostics/branches");
        Assert.Contains(diagnostics.EnumerateArray(), d => d.GetProperty("branchId").GetString() == "1");
        // No lease may be active before the test takes one.
        Assert.False((await GetAsync("diagnostics/mixfiscal-lock")).GetProperty("isActive").GetBoolean());

        // The lease is taken through the coordinator from the host's own services. While the using
        // block holds it, the diagnostics route must show it active and owned under this machine's
        // name. Disposal at the end of the block ends it.
        using (await factory.Services.GetRequiredService<IMixFiscalCommunicationCoordinator>().TryBeginAsync("mixfiscal:catalog-sync", default))
        {
            var held = await GetAsync("diagnostics/mixfiscal-lock");
            Assert.True(held.GetProperty("isActive").GetBoolean());
            Assert.Equal(Environment.MachineName, held.GetProperty("ownerName").GetString());
        }
    }

    [Fact]
    public async Task Pending_CFOP_lists_failed_returns_no_rule_covers()
    {
        // A random six-digit product code (100000 to 999998) keeps these rows apart from other
        // data and lets cleanup delete them by code.
        var code = Random.Shared.Next(100000, 999999).ToString();
        // Two failed returns are seeded under one code, one with tipo Z and CST 041 and one with
        // tipo V and CST 000. The operation and CST exist only inside the message text, which the
        // pending-CFOP route is expected to read.
        foreach (var (tipo, cst) in new[] { ("Z", "041"), ("V", "000") })
            await SupportAsync("""
                insert into monitor_mixfiscal_product_returns (branch_id, branch_name, module, endpoint_name, product_code, field_name,
                    raw_item, raw_item_hash, application_status, application_message)
                values ('1', 'Mercado Centro', 'icms', 'ICMS saida', @code, 'cst', '{}', md5(random()::text), 'failed', @message)
                """, ("code", code), ("message", $"Produto {code}: campo faltante cal_icms_uf.cfop (CFOP do detalhe ICMS). Contexto: tipo={tipo}, UF origem=SP, CST={cst}. Configure a regra."));
        try
        {
            // Only cards that list this code among their sample products are kept, which ignores
            // cards built from other rows.
            var cards = (await GetAsync("fiscal-rules/pending-cfop")).EnumerateArray().Where(c => c.GetProperty("sampleProducts").EnumerateArray().Any(p => p.GetString() == code)).ToArray();

            // Exactly one card must result, for operation Z. Its reason is the message text before
            // its context part, and its only CST is 041, so the V row yields no card that lists
            // this code.
            var card = Assert.Single(cards);
            Assert.Equal(("Z", $"Produto {code}: campo faltante cal_icms_uf.cfop (CFOP do detalhe ICMS)."), (card.GetProperty("operation").GetString(), card.GetProperty("reason").GetString()));
            Assert.Equal("041", Assert.Single(card.GetProperty("csts").EnumerateArray()).GetString());
        }
        finally
        {
            await SupportAsync("delete from monitor_mixfiscal_product_returns where product_code = @code", ("code", code));
        }
    }

    [Fact]
    public async Task Tax_deduplication_previews_then_moves_products_to_one_rule_and_excludes_the_copies_edited_or_not()
    {
        // The random branch number both isolates the rows and builds their ids by text
        // concatenation in the SQL; branch 123, for example, gives rule ids 12301, 12302 and
        // 12303.
        var branch = Random.Shared.Next(100, 30000);
        // Seeds three ICMS rules. Rules 01 and 02 have identical detail rows (SP to SP, same CFOP,
        // tipo V, CST 000, rate 18), while rule 03 differs only by rate 12. Only rule 02 carries
        // an edit date, time and user. Product 1 uses rule 01, and products 2 and 3 use rule 02.
        await GestoresAsync($"""
            insert into cal_icms (id_calc_icms, cod_calc_icms, cod_filial, desc_calc_icms, sit) values
                ({branch}01, 1, {branch}, 'ICMS 18', 'A'), ({branch}02, 2, {branch}, 'ICMS 18 copia', 'A'), ({branch}03, 3, {branch}, 'ICMS 12', 'A');
            update cal_icms set data_al = current_date, hora_al = localtime(0), use_al = 'ana' where id_calc_icms = {branch}02;
            insert into cal_icms_uf (id_calc_uf, cod_calc_uf, id_calc_icms, cod_filial, uf_origem, uf_destino, cfop, tipo, cst, aliq_icms, sit) values
                ({branch}01, 1, {branch}01, {branch}, 'SP', 'SP', '5102', 'V', '000', 18, 'A'),
                ({branch}02, 2, {branch}02, {branch}, 'SP', 'SP', '5102', 'V', '000', 18, 'A'),
                ({branch}03, 3, {branch}03, {branch}, 'SP', 'SP', '5102', 'V', '000', 12, 'A');
            insert into est_produto (id_produto, cod_filial, cod_produto, desc_produto, id_calc_icms) values
                ({branch}01, {branch}, 1, 'A', {branch}01), ({branch}02, {branch}, 2, 'B', {branch}02), ({branch}03, {branch}, 3, 'C', {branch}02);
            """);

        try
        {
            // A preview (apply false) must find one group of duplicates.
            var preview = await DeduplicateAsync(branch, apply: false);
            var group = Assert.Single(preview.GetProperty("groups").EnumerateArray());
            // The edited rule 02 must be chosen as the survivor, with one product to move (product
            // 1) and two already on it.
            Assert.Equal(($"{branch}02", 1, 2), (group.GetProperty("survivorId").GetInt64().ToString(), group.GetProperty("productsToMove").GetInt32(), group.GetProperty("productsOnSurvivor").GetInt32()));
            // The preview must not change data: product 1 is still not on the survivor.
            Assert.Equal(0L, await GestoresAsync($"select count(*) from est_produto where cod_filial = {branch} and id_calc_icms = {branch}02 and cod_produto = 1"));

            var applied = await DeduplicateAsync(branch, apply: true);
            // Applying must report one group applied, one product moved and one rule excluded.
            // Rule 03 is left out because its rate differs.
            Assert.Equal((1, 1, 1), (applied.GetProperty("groupsApplied").GetInt32(), applied.GetProperty("productsMoved").GetInt32(), applied.GetProperty("rulesExcluded").GetInt32()));
            // After applying, all three products point at the survivor.
            Assert.Equal(3L, await GestoresAsync($"select count(*) from est_produto where cod_filial = {branch} and id_calc_icms = {branch}02"));
            // Two detail rows remain with data_ex null, so only the duplicate's detail row no
            // longer counts.
            Assert.Equal(2L, await GestoresAsync($"select count(*) from cal_icms_uf where cod_filial = {branch} and data_ex is null"));
            // A second preview finds no groups once the copy is excluded.
            Assert.Empty((await DeduplicateAsync(branch, apply: false)).GetProperty("groups").EnumerateArray());
        }
        finally
        {
            // Rows are removed in child-to-parent order: products, then detail rows, then rules.
            await GestoresAsync($"delete from est_produto where cod_filial = {branch}; delete from cal_icms_uf where cod_filial = {branch}; delete from cal_icms where cod_filial = {branch}");
        }
    }

    [Fact]
    public async Task Products_and_certificates_list_for_the_branches()
    {
        var products = await GetAsync("products?branchId=1");
        // Branch 1 must list at least one product, and the certificate list must include an entry
        // for branch 1.
        Assert.True(products.GetProperty("totalItems").GetInt32() > 0);
        Assert.Contains((await GetAsync("fiscal-documents/certificates")).EnumerateArray(), c => c.GetProperty("branchId").GetString() == "1");
    }

    [Fact]
    public async Task Product_filters_list_the_catalog_groups_each_narrowed_by_its_parent_and_the_list_filters_by_group()
    {
        // The filter lists are narrowed level by level. Groups list BEBIDAS and MERCEARIA in that
        // order, while subgroups under group 100001 and departments under subgroup 100001 each
        // return a single entry.
        var filters = await GetAsync("products/filters?branchId=2&groupId=100001&subgroupId=100001");
        Assert.Equal(["BEBIDAS", "MERCEARIA"], filters.GetProperty("groups").EnumerateArray().Select(g => g.GetProperty("description").GetString()));
        Assert.Equal("GRAOS", Assert.Single(filters.GetProperty("subgroups").EnumerateArray()).GetProperty("description").GetString());
        Assert.Equal("CEREAIS", Assert.Single(filters.GetProperty("departments").EnumerateArray()).GetProperty("description").GetString());
        var products = await GetAsync("products?branchId=1&groupId=100001");
        // In branch 1, group 100001 must hold products 1 and 2 exactly, in that order.
        Assert.Equal(["1", "2"], products.GetProperty("products").EnumerateArray().Select(p => p.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task Certificate_upload_stores_the_branch_A1_and_delete_removes_it()
    {
        // A fresh self-signed RSA 2048-bit certificate is built in memory, valid from a day ago
        // for 300 days. Its subject carries a name and, after the colon, the 14-digit number used
        // as branch 1's CNPJ elsewhere in these tests.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        using var certificate = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=MERCADO CENTRO:12345678000195", rsa,
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(300));
        // The multipart form sends the certificate as a PFX protected by the same passphrase that
        // is posted alongside it, plus the enabled switch.
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, "senha")), "certificate", "a1.pfx" },
            { new StringContent("true"), "enabled" },
            { new StringContent("senha"), "passphrase" },
        };

        var saved = await _client.PostAsync("/api/monitor/branches/1/fiscal-documents/certificate", form);

        // The response body is passed as the failure message, so a rejected upload shows why it
        // failed.
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        // The same form posted for branch 99, which is not configured, must give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsync("/api/monitor/branches/99/fiscal-documents/certificate", form)).StatusCode);
        // Deleting branch 1's certificate must answer 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await _client.DeleteAsync("/api/monitor/fiscal-documents/certificates/1")).StatusCode);
    }

    [Fact]
    public async Task Runtime_telemetry_answers_for_a_configured_CNPJ_only()
    {
        // A three-digit value is a bad request (400), while a 14-digit CNPJ that no branch uses
        // gives 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/monitor/mixfiscal/runtime?targetCnpj=123")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/monitor/mixfiscal/runtime?targetCnpj=11222333000181")).StatusCode);

        // The formatted CNPJ with dots, slash and dash must resolve to branch 1, so punctuation is
        // accepted.
        var runtime = await GetAsync("mixfiscal/runtime?targetCnpj=12.345.678/0001-95");

        Assert.Equal("1", runtime.GetProperty("mixFiscalRuntime").GetProperty("branchId").GetString());
        // With nothing running, branch 1's sendProducts operation reports idle.
        Assert.Equal("idle", runtime.GetProperty("mixFiscalRuntime").GetProperty("operations").GetProperty("sendProducts").GetProperty("status").GetString());
    }

    [Fact]
    public Task Runtime_configure_applies_a_branch_token_once_per_operation() => KeepingStoredSettingsAsync(async () =>
    {
        // Fresh GUIDs make the operation id and the token unique to this run, so the first call
        // cannot find them already applied.
        var request = new { targetCnpj = "12345678000195", operationId = "op-" + Guid.NewGuid().ToString("N"), token = "runtime-token-" + Guid.NewGuid().ToString("N") };

        var first = await _client.PostAsJsonAsync("/api/monitor/mixfiscal/runtime/configure", request);
        // The same body is posted twice. The first answer must report alreadyApplied false and the
        // repeat true, keyed by the operation id.
        var again = await _client.PostAsJsonAsync("/api/monitor/mixfiscal/runtime/configure", request);

        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.False((await first.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("alreadyApplied").GetBoolean());
        Assert.True((await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("alreadyApplied").GetBoolean());
        // The host's in-memory settings for branch 1 must now hold the posted token in plain text.
        // The stored row is restored afterwards by KeepingStoredSettingsAsync.
        Assert.Equal(request.token, factory.Services.GetRequiredService<IMonitorDataService>().GetSettings().Branches.Single(b => b.BranchId == "1").TokenAlias);
    });

    [Fact]
    public async Task Product_read_routes_answer_from_the_product_services()
    {
        // These read routes are checked for shape only: product 1 has tax rules, and the others
        // return an array or an object as named.
        Assert.NotEmpty((await GetAsync("products/tax-details?branchId=1&productCode=1")).GetProperty("rules").EnumerateArray());
        Assert.Equal(JsonValueKind.Array, (await GetAsync("products/return-topics?branchId=1&productCode=1")).ValueKind);
        Assert.Equal(JsonValueKind.Array, (await GetAsync("products/preferences?branchId=1")).ValueKind);
        Assert.Equal(JsonValueKind.Object, (await GetAsync("products/tax-dashboard?branchId=1")).ValueKind);
        Assert.Equal(JsonValueKind.Array, (await GetAsync("review-description/summary")).GetProperty("branches").ValueKind);
        // In this configuration the accounting export answers 503 instead of producing a file.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await _client.GetAsync("/api/monitor/accounting/prosoft/export?startDate=2026-01-01&endDate=2026-01-31")).StatusCode);
    }

    /// <summary>
    /// Posts a deduplication request for one branch with PIS/COFINS left out. apply false asks for
    /// a preview only, and any status other than 200 fails the calling test.
    /// </summary>
    private async Task<JsonElement> DeduplicateAsync(int branch, bool apply)
    {
        var response = await _client.PostAsJsonAsync("/api/monitor/products/tax-deduplication", new { codFilialCadastro = branch, apply, includePisCofins = false });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Routes that save settings change the one stored row every program of the test run reads at
    /// start (their return workers run for enabled branches): the row is put back afterwards.
    /// </summary>
    internal static async Task KeepingStoredSettingsAsync(Func<Task> test)
    {
        // The support connection is built from environment variables because this static helper is
        // also called from the other test class, which has no MivaNiaFactory. Pooling is off so
        // each connection really closes.
        var support = new NpgsqlConnectionStringBuilder
        {
            Host = MivaNiaFactory.Env("GESTORES_HOST", "127.0.0.1"), Port = int.Parse(MivaNiaFactory.Env("GESTORES_PORT", "5432")), Database = "MonitorFiscal",
            Username = MivaNiaFactory.Env("GESTORES_USER", "garrobex"), Password = MivaNiaFactory.Env("GESTORES_PASSWORD", "garrobex"), Pooling = false
        }.ConnectionString;
        // Snapshots settings_json of row 1 as text. The finally block writes it back as jsonb even
        // when the test throws.
        var saved = await ScalarAsync(support, "select settings_json::text from monitor_integration_settings where id = 1", []);
        try { await test(); }
        finally { await ScalarAsync(support, "update monitor_integration_settings set settings_json = @json::jsonb where id = 1", [("json", saved!)]); }
    }

    /// <summary>
    /// Runs one statement on the MonitorFiscal support database, built from the host's current
    /// connection settings, and returns the first column of the first row, such as the id from
    /// "returning id".
    /// </summary>
    private Task<object?> SupportAsync(string sql, params (string, object)[] parameters) =>
        ScalarAsync(DatabaseConnectionStrings.Support(Settings, "MonitorFiscal", 30), sql, parameters);

    /// <summary>
    /// Runs a statement on the main database and widens the result to long. A null result, as from
    /// a statement that returns no rows, becomes 0.
    /// </summary>
    private async Task<long> GestoresAsync(string sql) =>
        Convert.ToInt64(await ScalarAsync(DatabaseConnectionStrings.Gestores(Settings), sql, []) ?? 0L);

    /// <summary>
    /// Read on every use, so it reflects settings changed by earlier routes.
    /// </summary>
    private Models.GestoresConnectionSettingsDto Settings => factory.Services.GetRequiredService<IMonitorDataService>().GetSettings().Gestores;

    /// <summary>
    /// Opens a new connection for each call, binds each named parameter by value and returns what
    /// ExecuteScalarAsync returns.
    /// </summary>
    internal static async Task<object?> ScalarAsync(string connectionString, string sql, (string Name, object Value)[] parameters)
    {
        await using var db = new NpgsqlConnection(connectionString);
        await db.OpenAsync();
        await using var command = new NpgsqlCommand(sql, db);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return await command.ExecuteScalarAsync();
    }
}

/// <summary>
/// The api/monitor routes that talk to MixFiscal, against the MixFiscal stand-in.
/// </summary>
public sealed class MonitorMixFiscalTests(SpedFactory sped) : IClassFixture<SpedFactory>
{
    /// <summary>
    /// This client talks to the SpedFactory host, not to MivaNiaFactory's server.
    /// </summary>
    private readonly HttpClient _client = sped.App.CreateClient();

    /// <summary>
    /// Tried again while the MixFiscal lease is held (every program of the test run has a return
    /// worker taking it) or the stand-in dropped a connection (503 "An error occurred while sending").
    /// </summary>
    private async Task<JsonElement> PostAsync(string path, object? body, HttpStatusCode expected)
    {
        // Retries up to 20 times, 500 ms apart (about 10 s), on 409 or 503 unless that status is
        // the expected one. The 21st response, or any other status, goes to the assertion.
        for (var i = 0; ; i++)
        {
            var response = await _client.PostAsJsonAsync("/api/monitor/" + path, body);
            var text = await response.Content.ReadAsStringAsync();
            if (i < 20 && response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.ServiceUnavailable && response.StatusCode != expected)
            {
                await Task.Delay(500);
                continue;
            }

            Assert.True(response.StatusCode == expected, text);
            // Clone gives a root element that owns its own data, independent of the parsed
            // document.
            return JsonDocument.Parse(text).RootElement.Clone();
        }
    }

    [Fact]
    public Task Send_now_routes_send_the_catalog_and_the_fiscal_documents() => MonitorTests.KeepingStoredSettingsAsync(async () =>
    {
        // Posts the host's settings. The catalog send must end with status sent, and the document
        // send must run in full_load mode.
        var sent = await PostAsync("sped/0200/send-now", sped.Settings(), HttpStatusCode.OK);
        Assert.Equal("sent", sent.GetProperty("status").GetString());
        var documents = await PostAsync("fiscal-documents/send-full-load", sped.Settings(), HttpStatusCode.OK);
        Assert.Equal("full_load", documents.GetProperty("mode").GetString());

        var activity = await _client.GetFromJsonAsync<JsonElement>("/api/monitor/activity/mixfiscal-pricing");
        // After both sends, the pricing activity must show success and no longer be busy.
        Assert.Equal(("success", false), (activity.GetProperty("status").GetString(), activity.GetProperty("isBusy").GetBoolean()));
    });

    [Fact]
    public Task Returns_check_now_and_selected_product_lookup_run_in_the_background() => MonitorTests.KeepingStoredSettingsAsync(async () =>
    {
        // Branches are refreshed from the host's settings before the returns check is started.
        await PostAsync("branches/refresh", sped.Settings(), HttpStatusCode.OK);

        // check-now answers 202 and runs in the background, so the activity is polled until it is
        // no longer busy. Either a success or an attention outcome is accepted.
        await PostAsync("mixfiscal/returns/check-now?branchId=1", null, HttpStatusCode.Accepted);
        var activity = await WaitAsync("activity/mixfiscal-returns", a => !a.GetProperty("isBusy").GetBoolean());
        Assert.Contains(activity.GetProperty("status").GetString(), new[] { "success", "attention" });

        var job = await PostAsync("products/consult-selected", new { items = new[] { new { branchId = "1", productCode = "1" } } }, HttpStatusCode.Accepted);
        // The background job is polled by the id that came back in the 202 body until it leaves
        // running, and it must have processed the one item.
        var done = await WaitAsync("products/consult-selected/" + job.GetProperty("id").GetString(), j => j.GetProperty("status").GetString() != "running");
        Assert.Equal(1, done.GetProperty("processed").GetInt32());
        var again = await _client.PostAsJsonAsync("/api/monitor/products/consult-selected", new { items = new[] { new { branchId = "1", productCode = "1" } } });
        // An identical request sent right after the job is answered with 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, again.StatusCode);
    });

    [Fact]
    public Task Returns_check_now_fills_the_review_description_queue() => MonitorTests.KeepingStoredSettingsAsync(async () =>
    {
        // The host's data file is rewritten on disk so that the next returns check reads one
        // needs_review NCM/CEST return for item 999999 under branch 1's CNPJ.
        var data = JsonNode.Parse(await File.ReadAllTextAsync(sped.Data))!;
        data["retornos"] = JsonSerializer.SerializeToNode(new { ncm_cest = new[] { new { cod_item = "999999", cnpj_empresa = "12345678000195", status = "needs_review", ncm = "10063021", mensagem = "Descricao generica" } } });
        await File.WriteAllTextAsync(sped.Data, data.ToJsonString());
        await PostAsync("branches/refresh", sped.Settings(), HttpStatusCode.OK);

        await PostAsync("mixfiscal/returns/check-now?branchId=1", null, HttpStatusCode.Accepted);
        await WaitAsync("activity/mixfiscal-returns", a => !a.GetProperty("isBusy").GetBoolean());

        var summary = await _client.GetFromJsonAsync<JsonElement>("/api/monitor/review-description/summary");
        // After the check, branch 1 must show exactly one item pending description review.
        Assert.Equal(1, summary.GetProperty("branches").EnumerateArray().Single(b => b.GetProperty("branchId").GetString() == "1").GetProperty("pendingItems").GetInt32());
    });

    private async Task<JsonElement> WaitAsync(string path, Func<JsonElement, bool> done)
    {
        // Polls every 250 ms and stops after 121 reads (about 30 s). It returns the last value
        // either way, so a timeout shows up as a failed assertion in the caller.
        for (var i = 0; ; i++)
        {
            var value = await _client.GetFromJsonAsync<JsonElement>("/api/monitor/" + path);
            if (done(value) || i == 120) return value;
            await Task.Delay(250);
        }
    }
}
