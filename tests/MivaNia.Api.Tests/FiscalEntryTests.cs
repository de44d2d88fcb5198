/*
 * Runs the API's fiscal-entry workflow end to end against a local Python HTTP server and the
 * Gestores database. The fixture starts that server on a free loopback port with a temporary JSON
 * data file holding the branch token, waits for it to accept connections, then starts the API and
 * rewrites its integration settings so fiscal entry targets that server and only branch 1 carries
 * the token. Tests call the API over HTTP and check side effects two ways: by querying Gestores
 * directly through GestoresScalarAsync and by listing access keys on the fiscal server. Notes get
 * random numbers and keys, so tests can share one fixture and database.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Npgsql;

namespace MivaNia.Api.Tests;

/// <summary>
/// MivaNia.Api with fiscal entry switched on against the MixFiscal stand-in (branch 1 enabled with
/// its token); the saved settings are put back afterwards.
/// </summary>
public sealed class FiscalEntryFixture : IDisposable
{
    /// <summary>
    /// The same value is written into the server's data file, sent as the X-API-Key header by the
    /// MixFiscal client, and assigned to branch 1 in the saved settings.
    /// </summary>
    public const string Token = "mixfiscal-token-filial-1";
    public readonly MivaNiaFactory App = new();
    public readonly HttpClient Client;
    public readonly HttpClient MixFiscal;
    /// <summary>
    /// The Guid makes the data file path unique per fixture instance, so a file left by an earlier
    /// run is never picked up.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), $"mixfiscal-data-{Guid.NewGuid():N}.json");
    private readonly Process _standIn;
    private readonly IntegrationSettingsDto _saved;

    public FiscalEntryFixture()
    {
        File.WriteAllText(_data, JsonSerializer.Serialize(new { token = Token }));
        // Binding to port 0 makes the OS choose a free port. The listener is stopped right away so
        // the Python process can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The script path climbs five directories from the test binary folder to the repository's
        // stubs directory. Changing how deep the build output sits breaks this lookup.
        _standIn = Process.Start("python3", $"{Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/mixfiscal/server.py")} --port {port} --data {_data}");
        // The trailing slash after v1 matters: relative paths such as "nfe/..." then resolve under
        // /v1/. Without it, Uri resolution would replace the "v1" segment.
        MixFiscal = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/v1/") };
        MixFiscal.DefaultRequestHeaders.Add("X-API-Key", Token);
        // Polls up to 50 times at 100 ms intervals, about five seconds, until a TCP connect
        // succeeds. If the server never answers, the loop simply ends and later requests fail
        // instead.
        for (var i = 0; i < 50; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); break; } catch (SocketException) { Thread.Sleep(100); }
        }

        // The server is started before Services is read, so settings are changed on the same
        // running host that Client talks to.
        App.StartServer();
        Client = App.CreateClient();
        var monitor = App.Services.GetRequiredService<IMonitorDataService>();
        // Snapshot taken before the overwrite so Dispose can restore the API's own settings.
        _saved = monitor.GetSettings();
        // The with-expression copies the saved record and replaces only FiscalEntry and Branches.
        // Every branch returned by GetBranches keeps its id, name, CNPJ and UF. Only branch "1"
        // gets the token and a true enabled flag; the others get an empty token and false.
        monitor.SaveSettings(_saved with
        {
            FiscalEntry = new FiscalEntrySettingsDto(Enabled: true, BaseUrl: $"http://127.0.0.1:{port}/v1"),
            Branches = monitor.GetBranches().Select(b => new BranchIntegrationSettingsDto(
                b.Id, b.Name, b.Cnpj, b.Uf, b.Id == "1" ? Token : "", b.Id == "1", "producao", "", "")).ToArray()
        });
    }

    /// <summary>
    /// A one-item NF-e from the rice supplier to branch 1, with a fresh number and access key so runs
    /// against the same database never meet an earlier note.
    /// </summary>
    public static (string Key, string Xml) Note(string code = "ARZ5", string barcode = "7891000100103", string cfop = "5102", decimal unit = 20m, string ibsCbs = "")
    {
        // Random.Next excludes its upper bound, so this is always a nine-digit number from
        // 100000000 to 999999998.
        var number = Random.Shared.Next(100_000_000, 999_999_999).ToString();
        // 26 fixed characters, the nine-digit number, "1" and an eight-digit random value give a
        // 44-character key. It appears both in the infNFe Id and as the value tests match
        // documents on.
        var key = "35261298765432000198550010" + number + "1" + Random.Shared.Next(10_000_000, 99_999_999);
        // The XML quantity is fixed at 10, so the total is unit × 10 formatted with two decimals
        // in invariant culture. The default unit 20 gives "200.00", which is the 200 the tests
        // assert.
        var total = (unit * 10).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // The ibsCbs fragment is inserted verbatim inside imposto after the ICMS group; the
        // default empty string leaves ICMS as the only tax group.
        return (key, $"""
            <nfeProc xmlns="http://www.portalfiscal.inf.br/nfe"><NFe><infNFe Id="NFe{key}">
            <ide><mod>55</mod><serie>1</serie><nNF>{number}</nNF><dhEmi>2026-12-15T10:00:00-03:00</dhEmi></ide>
            <emit><CNPJ>98765432000198</CNPJ><xNome>CEREALISTA PAULISTA LTDA</xNome></emit>
            <dest><CNPJ>12345678000195</CNPJ></dest>
            <det nItem="1"><prod><cProd>{code}</cProd><cEAN>{barcode}</cEAN><xProd>ITEM {code}</xProd><CFOP>{cfop}</CFOP><uCom>UN</uCom>
            <qCom>10</qCom><vUnCom>{unit.ToString(System.Globalization.CultureInfo.InvariantCulture)}</vUnCom><vProd>{total}</vProd></prod>
            <imposto><ICMS><ICMS00><CST>00</CST><vBC>{total}</vBC><pICMS>18</pICMS></ICMS00></ICMS>{ibsCbs}</imposto></det>
            <total><ICMSTot><vProd>{total}</vProd><vNF>{total}</vNF></ICMSTot></total>
            <cobr><dup><nDup>001</nDup><dVenc>2027-01-15</dVenc><vDup>{total}</vDup></dup></cobr>
            </infNFe></NFe></nfeProc>
            """);
    }

    /// <summary>
    /// Sends the XML as a multipart form field named "file" with file name nota.xml under the
    /// fiscal-entry route prefix.
    /// </summary>
    public Task<HttpResponseMessage> PostXml(string route, string xml) =>
        Client.PostAsync($"/api/monitor/fiscal-entry/{route}", new MultipartFormDataContent { { new StringContent(xml), "file", "nota.xml" } });

    public async Task<object?> GestoresScalarAsync(string sql, string key)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(App.Services.GetRequiredService<IMonitorDataService>().GetSettings().Gestores));
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("key", key);
        return await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// Settings are restored first, while App's service provider is still alive; disposing App
    /// before this would leave no service to save them through.
    /// </summary>
    public void Dispose()
    {
        App.Services.GetRequiredService<IMonitorDataService>().SaveSettings(_saved);
        App.Dispose();
        _standIn.Kill();
        File.Delete(_data);
    }
}

/// <summary>
/// xUnit builds one FiscalEntryFixture for the whole class, so every test here shares the running
/// server, the app and the database.
/// </summary>
public sealed class FiscalEntryTests(FiscalEntryFixture fixture) : IClassFixture<FiscalEntryFixture>
{
    private const string Route = "/api/monitor/fiscal-entry";
    private HttpClient Client => fixture.Client;

    /// <summary>
    /// Upserts a branch 1 rule mapping main CFOP 5102 to entry CFOP 1102 with operation 100001.
    /// Tests that queue or launch notes call this first, because Note defaults to CFOP 5102.
    /// </summary>
    private async Task RuleAsync() =>
        Assert.Equal(HttpStatusCode.OK, (await Client.PutAsJsonAsync($"{Route}/operation-rules",
            new FiscalEntryOperationRuleUpsertDto("1", "5102", "1102", 100001, null, ""))).StatusCode);

    /// <summary>Uploads the note to MixFiscal and loads it back through the classified sync.</summary>
    private async Task<FiscalEntryDocumentDto> QueuedAsync((string Key, string Xml) note)
    {
        // Posts the XML to the manual upload route, then runs the classified sync so the API pulls
        // the note back from the fiscal server into its queue.
        Assert.Equal(HttpStatusCode.OK, (await fixture.PostXml("xml/manual", note.Xml)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsync($"{Route}/sync-classified", null)).StatusCode);
        // Single fails if the key is missing from the first 500 documents or appears twice. The
        // random key from Note keeps it to one.
        var documents = await Client.GetFromJsonAsync<FiscalEntryDocumentDto[]>($"{Route}/documents?limit=500");
        return documents!.Single(d => d.AccessKey == note.Key);
    }

    [Fact]
    public async Task Manual_upload_sends_the_xml_to_MixFiscal_and_the_sync_queues_it_validated()
    {
        await RuleAsync();
        var note = FiscalEntryFixture.Note();

        var upload = await (await fixture.PostXml("xml/manual", note.Xml)).Content.ReadFromJsonAsync<FiscalEntryXmlUploadResultDto>();
        Assert.Equal(note.Key, upload!.AccessKey);
        // The upload should leave the key listed as CLASSIFICADO on the fiscal server, which is
        // what the later sync reads.
        var classified = await fixture.MixFiscal.GetFromJsonAsync<JsonElement>("nfe/dados-essenciais/chaves-acesso?status=CLASSIFICADO&page=1&limit=500");
        Assert.Contains(classified.EnumerateArray(), k => k.GetProperty("chave_acesso").GetString() == note.Key);

        var sync = await (await Client.PostAsync($"{Route}/sync-classified", null)).Content.ReadFromJsonAsync<FiscalEntrySyncResultDto>();
        // At least one, not exactly one, because notes left by other tests may be loaded in the
        // same sync.
        Assert.True(sync!.DocumentsLoaded >= 1);
        var document = (await Client.GetFromJsonAsync<FiscalEntryDocumentDto[]>($"{Route}/documents?status=ready&limit=500"))!.Single(d => d.AccessKey == note.Key);
        // 200 is the default unit price 20 times the fixed quantity 10.
        Assert.Equal(("98765432000198", "CEREALISTA PAULISTA LTDA", "5102", 200m), (document.SupplierCnpj, document.SupplierName, document.MainCfop, document.TotalValue!.Value));
        // Deleting the queued document keeps later document listings from accumulating this note.
        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"{Route}/documents/{document.Id}")).StatusCode);
    }

    [Fact]
    public async Task Operation_rules_take_the_operation_from_Gestores()
    {
        var operations = await Client.GetFromJsonAsync<FiscalEntryOperationOptionDto[]>($"{Route}/operations?branchId=1");
        Assert.Contains(operations!, o => o.Id == 100001 && o.Description == "COMPRA PARA COMERCIALIZACAO");

        // Dotted CFOPs are sent so the test can check they come back normalized. The saved rule's
        // operation id and description come back from Gestores, not from the values supplied here.
        var saved = await (await Client.PutAsJsonAsync($"{Route}/operation-rules",
            new FiscalEntryOperationRuleUpsertDto("1", "5.405", "1.403", null, 1, "ignored"))).Content.ReadFromJsonAsync<FiscalEntryOperationRuleDto>();
        Assert.Equal(("5405", "1403", 100001, "COMPRA PARA COMERCIALIZACAO"), (saved!.MainCfop, saved.EntryCfop, saved.GestoresOperationId!.Value, saved.OperationDescription));
        Assert.Contains(await Client.GetFromJsonAsync<FiscalEntryOperationRuleDto[]>($"{Route}/operation-rules?branchId=1"), r => r.Id == saved.Id);
        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"{Route}/operation-rules/{saved.Id}")).StatusCode);
        Assert.DoesNotContain(await Client.GetFromJsonAsync<FiscalEntryOperationRuleDto[]>($"{Route}/operation-rules?branchId=1"), r => r.Id == saved.Id);
    }

    [Fact]
    public async Task Plan_and_launch_write_the_entry_into_Gestores_and_confirm_it_at_MixFiscal()
    {
        await RuleAsync();
        var note = FiscalEntryFixture.Note();
        var document = await QueuedAsync(note);

        // With the rule in place and the rice product known by barcode, the plan should be ready
        // with no blockers.
        var plan = await Client.GetFromJsonAsync<FiscalEntryLaunchPlanDto>($"{Route}/documents/{document.Id}/launch-plan");
        Assert.Equal("ready", plan!.Status);
        Assert.Empty(plan.Blockers);
        var result = await (await Client.PostAsync($"{Route}/documents/{document.Id}/launch", null)).Content.ReadFromJsonAsync<FiscalEntryLaunchResultDto>();

        Assert.Equal("launched", result!.Status);
        Assert.Contains("Status ESCRITURADA enviado", result.Message);
        // Cross-checks the launch result against Gestores: the header row for this key, a stock
        // movement of the note's quantity 10, and payables summing to the single 200 installment.
        Assert.Equal(result.GestoresEntryId, Convert.ToInt64(await fixture.GestoresScalarAsync("select id_nota_ent from mv_nota_entrada where chave = @key", note.Key)));
        Assert.Equal(10m, await fixture.GestoresScalarAsync(
            "select m.quantidade from est_movimentacao m join mv_nota_entrada n using (id_nota_ent) where n.chave = @key", note.Key));
        Assert.Equal(200m, await fixture.GestoresScalarAsync(
            "select sum(c.valor_original) from ctp_documento c join mv_nota_entrada n on n.id_nota_ent = c.id_nota_ent where n.chave = @key", note.Key));
        // A successful launch moves the key to ESCRITURADA on the fiscal server.
        var written = await fixture.MixFiscal.GetFromJsonAsync<JsonElement>("nfe/dados-essenciais/chaves-acesso?status=ESCRITURADA&page=1&limit=500");
        Assert.Contains(written.EnumerateArray(), k => k.GetProperty("chave_acesso").GetString() == note.Key);
        // The launched note leaves the queue, and the summary counts it among today's launches.
        // The count is checked with >= 1 because other tests launch notes too.
        Assert.DoesNotContain(await Client.GetFromJsonAsync<FiscalEntryDocumentDto[]>($"{Route}/documents?limit=500"), d => d.AccessKey == note.Key);
        Assert.True((await Client.GetFromJsonAsync<FiscalEntrySummaryDto>($"{Route}/summary"))!.LaunchedToday >= 1);
    }

    [Fact]
    public async Task A_product_found_by_barcode_waits_for_its_supplier_link_and_the_link_readies_the_note()
    {
        await RuleAsync();
        // A random supplier code means no supplier-to-product link exists yet. The barcode alone
        // identifies the product, so the note waits for a link.
        var code = "FEJ" + Random.Shared.Next(100_000, 999_999);
        var document = await QueuedAsync(FiscalEntryFixture.Note(code, "7891000200209", unit: 6m));
        Assert.Equal("waiting_product_link", document.WorkflowStatus);

        var pending = await Client.GetFromJsonAsync<FiscalEntryPendingProductLinkDto[]>($"{Route}/documents/{document.Id}/pending-product-links");
        // The pending link reports the note's quantity 10 and unit value 6.
        Assert.Equal((code, 10m, 6m), (Assert.Single(pending!).SupplierCode, pending![0].Quantity, pending[0].UnitValue));
        var beans = (await Client.GetFromJsonAsync<FiscalEntryGestoresProductOptionDto[]>($"{Route}/products?branchId=1&query=feijao"))!.First(p => p.Barcode == "7891000200209");
        var linked = await (await Client.PostAsJsonAsync($"{Route}/documents/{document.Id}/product-links",
            new FiscalEntryProductLinkRequestDto(code, beans.ProductId, 1, "M"))).Content.ReadFromJsonAsync<FiscalEntryProductLinkResultDto>();
        // Creating the link is enough to move the document to ready.
        Assert.Equal("ready", linked!.Document.WorkflowStatus);

        var fraction = await (await Client.PostAsJsonAsync($"{Route}/documents/{document.Id}/supplier-fractions",
            new FiscalEntrySupplierFractionUpdateRequestDto(code, 2, "d"))).Content.ReadFromJsonAsync<FiscalEntrySupplierFractionUpdateResultDto>();
        Assert.Equal(document.Id, fraction!.DocumentId);
        var item = Assert.Single((await Client.GetFromJsonAsync<FiscalEntrySupplierFractionItemDto[]>($"{Route}/documents/{document.Id}/supplier-fractions"))!);
        Assert.Equal((beans.ProductId, 2m, "D"), (item.ProductId, item.Fraction, item.FractionType));
        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"{Route}/documents/{document.Id}")).StatusCode);
    }

    [Fact]
    public async Task Activating_reactivates_the_inactive_product_of_the_note()
    {
        await RuleAsync();
        // The code runs from 50000 to 99998, so the inserted product id 100000 + code stays
        // between 150000 and 199998. The barcode is "789", nine random digits and "0", 13
        // characters in all.
        var code = Random.Shared.Next(50_000, 99_999);
        var barcode = "789" + Random.Shared.Next(100_000_000, 999_999_999) + "0";
        // Inserts a product marked inactive directly into Gestores. The barcode is bound through
        // the @key parameter, and the number literals are formatted into the SQL.
        await fixture.GestoresScalarAsync(
            $"insert into est_produto (id_produto, cod_filial, cod_produto, desc_produto, cod_barra, sit, inativo) values ({100_000 + code}, 1, {code}, 'PRODUTO INATIVO', @key, 'A', 'S')", barcode);
        var document = await QueuedAsync(FiscalEntryFixture.Note("INA" + code, barcode));
        Assert.Contains("inativo/excluido", document.Reason);

        var result = await (await Client.PostAsync($"{Route}/documents/{document.Id}/activate-products", null)).Content.ReadFromJsonAsync<FiscalEntryProductActivationResultDto>();

        // Activation reports each reactivated product as "code - description" and sets inativo to
        // N in Gestores.
        Assert.Equal([$"{code} - PRODUTO INATIVO"], result!.Products);
        Assert.Equal("N", await fixture.GestoresScalarAsync("select inativo from est_produto where cod_barra = @key", barcode));
        Assert.DoesNotContain("inativo/excluido", result.Document.Reason);
        await Client.DeleteAsync($"{Route}/documents/{document.Id}");
    }

    [Fact]
    public async Task A_note_that_is_not_ready_is_not_launched_and_an_entry_note_CFOP_is_refused_before_MixFiscal()
    {
        await RuleAsync();
        // This barcode is expected to match no Gestores product, so the note waits for a product
        // link and its plan carries exactly one "not found" blocker.
        var document = await QueuedAsync(FiscalEntryFixture.Note("NOPE" + Random.Shared.Next(1000, 9999), "7890000000001"));
        Assert.Equal("waiting_product_link", document.WorkflowStatus);

        var plan = await Client.GetFromJsonAsync<FiscalEntryLaunchPlanDto>($"{Route}/documents/{document.Id}/launch-plan");
        Assert.Equal("rejected", plan!.Status);
        Assert.Contains("nao localizado no Gestores", Assert.Single(plan.Blockers));
        var launch = await (await Client.PostAsync($"{Route}/documents/{document.Id}/launch", null)).Content.ReadFromJsonAsync<FiscalEntryLaunchResultDto>();
        // A rejected launch returns no Gestores entry id.
        Assert.Equal(("rejected", null), (launch!.Status, launch.GestoresEntryId));
        // Manual release flags the document but leaves its workflow status unchanged.
        var released = await (await Client.PostAsync($"{Route}/documents/{document.Id}/release", null)).Content.ReadFromJsonAsync<FiscalEntryDocumentDto>();
        Assert.True(released!.ManualReleased);
        Assert.Equal("waiting_product_link", released.WorkflowStatus);
        await Client.DeleteAsync($"{Route}/documents/{document.Id}");

        // CFOP 1102 starts with 1, so the manual upload answers 400 before anything is sent to the
        // fiscal server.
        var entryNote = FiscalEntryFixture.Note(cfop: "1102");
        var refused = await fixture.PostXml("xml/manual", entryNote.Xml);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("CFOP iniciado por 1, 2, 3 ou 4", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_same_note_launched_twice_is_written_once()
    {
        await RuleAsync();
        var note = FiscalEntryFixture.Note();

        // The xml/launch route uploads and launches in one call. Posting the same XML twice checks
        // that the second call finds the existing entry.
        var first = await (await fixture.PostXml("xml/launch", note.Xml)).Content.ReadFromJsonAsync<FiscalEntryLaunchResultDto>();
        Assert.Equal("launched", first!.Status);
        var second = await (await fixture.PostXml("xml/launch", note.Xml)).Content.ReadFromJsonAsync<FiscalEntryLaunchResultDto>();

        Assert.Equal("already_registered", second!.Status);
        Assert.Contains($"ID da entrada: {first.GestoresEntryId}", second.Message);
        // Only one header row exists for the key after both calls.
        Assert.Equal(1L, await fixture.GestoresScalarAsync("select count(*) from mv_nota_entrada where chave = @key", note.Key));
    }

    [Fact]
    public async Task A_launched_note_keeps_its_IBS_CBS_refunds_and_monophase_values()
    {
        await RuleAsync();
        // Refund amounts of 0.07, 0.03 and 0.40 sit in the gDevTrib groups of the state IBS,
        // municipal IBS and CBS sections.
        var refund = FiscalEntryFixture.Note(ibsCbs: "<IBSCBS><CST>000</CST><gIBSCBS><vBC>200.00</vBC>"
            + "<gIBSUF><pIBSUF>0.10</pIBSUF><gDevTrib><vDevTrib>0.07</vDevTrib></gDevTrib><vIBSUF>0.20</vIBSUF></gIBSUF>"
            + "<gIBSMun><pIBSMun>0</pIBSMun><gDevTrib><vDevTrib>0.03</vDevTrib></gDevTrib><vIBSMun>0</vIBSMun></gIBSMun>"
            + "<gCBS><pCBS>0.90</pCBS><gDevTrib><vDevTrib>0.40</vDevTrib></gDevTrib><vCBS>1.80</vCBS></gCBS></gIBSCBS></IBSCBS>");
        // The monophase group carries a base quantity of 10, rates 0.5 and 0.9, and amounts 5.00
        // and 9.00.
        var monophase = FiscalEntryFixture.Note(ibsCbs: "<IBSCBS><CST>620</CST><gIBSCBSMono><qBCMono>10</qBCMono>"
            + "<adRemIBS>0.5</adRemIBS><adRemCBS>0.9</adRemCBS><vIBSMono>5.00</vIBSMono><vCBSMono>9.00</vCBSMono></gIBSCBSMono></IBSCBS>");

        foreach (var note in new[] { refund, monophase })
        {
            Assert.Equal("launched", (await (await fixture.PostXml("xml/launch", note.Xml)).Content.ReadFromJsonAsync<FiscalEntryLaunchResultDto>())!.Status);
        }

        // {0} is filled in by string.Format with the column expression; the note's key is bound to
        // @key.
        const string Item = "select {0} from mv_nota_entrada_itens i join mv_nota_entrada n using (id_nota_ent) where n.chave = @key";
        // concat_ws joins the columns with '|'. The four-decimal text shows the item columns store
        // 0.07 as 0.0700, and so on.
        Assert.Equal("0.0700|0.0300|0.4000", await fixture.GestoresScalarAsync(string.Format(Item, "concat_ws('|', i.ibs_uf_vdevtrib, i.ibs_mun_vdevtrib, i.cbs_vdevtrib)"), refund.Key));
        Assert.Equal("10.0000|0.5000|0.9000|5.0000|9.0000", await fixture.GestoresScalarAsync(string.Format(Item,
            "concat_ws('|', i.ibscbsmono_qbcmono, i.ibscbsmono_adremibs, i.ibscbsmono_adremcbs, i.ibscbsmono_vibsmono, i.ibscbsmono_vcbsmono)"), monophase.Key));
    }
}
