using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using MivaNia.Api.Models;
using MivaNia.Api.Services;
using Npgsql;

namespace MivaNia.Api.Tests;

/// <summary>Fiscal documents: the engine's keyed internal routes, A1 certificates, stored documents.</summary>
public sealed class FiscalDocumentsTests(MivaNiaFactory factory) : IClassFixture<MivaNiaFactory>
{
    /// <summary>
    /// The value the keyed tests put into FISCAL_INTERNAL_API_KEY and send in the
    /// X-Fiscal-Internal-Key header.
    /// </summary>
    private const string Key = "fiscal-key-test";
    /// <summary>
    /// Initialised for every test instance, so the shared factory's server is started before each
    /// client is created.
    /// </summary>
    private readonly HttpClient _client = Start(factory);

    private static HttpClient Start(MivaNiaFactory factory)
    {
        factory.StartServer();
        return factory.CreateClient();
    }

    /// <summary>
    /// Read anew from the monitor data service on each access, so it reflects whatever settings are
    /// saved at that moment.
    /// </summary>
    private IntegrationSettingsDto Settings => factory.Services.GetRequiredService<IMonitorDataService>().GetSettings();
    /// <summary>
    /// The real certificate service from the app's container, called directly rather than through
    /// HTTP.
    /// </summary>
    private IFiscalDocumentCertificateService Certificates => factory.Services.GetRequiredService<IFiscalDocumentCertificateService>();

    /// <summary>
    /// A branch for state SP whose 14-digit number matches the one in the Pfx subject.
    /// </summary>
    private static BranchIntegrationSettingsDto Branch(string id) => new(id, $"Loja {id}", "12345678000190", "SP", "", true, "producao", "", "");

    /// <summary>
    /// A self-signed certificate valid from 400 days ago until validDays from now. With a negative
    /// validDays, as in Pfx("a1", -1), the certificate ended the day before.
    /// </summary>
    private static byte[] Pfx(string passphrase, int validDays)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=LOJA TESTE:12345678000190", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-400), DateTimeOffset.UtcNow.AddDays(validDays));
        return certificate.Export(X509ContentType.Pfx, passphrase);
    }

    private Task<HttpResponseMessage> Internal(string route, string? key, HttpContent? body = null)
    {
        // No body means GET and a body means POST; every route sits under
        // /api/fiscal-documents/internal/.
        var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, $"/api/fiscal-documents/internal/{route}") { Content = body };
        // A null key sends no header at all, which is not the same as an empty or wrong key.
        if (key is not null) request.Headers.Add("X-Fiscal-Internal-Key", key);
        return _client.SendAsync(request);
    }

    private async Task<T> WithKeyAsync<T>(string? key, Func<Task<T>> action)
    {
        // The variable is set only while the action runs and is cleared in finally, so a failing
        // keyed test does not leave a key configured for the tests that expect none.
        Environment.SetEnvironmentVariable("FISCAL_INTERNAL_API_KEY", key);
        try { return await action(); }
        finally { Environment.SetEnvironmentVariable("FISCAL_INTERNAL_API_KEY", null); }
    }

    private async Task<object?> SupportScalarAsync(string sql)
    {
        // Opens the support database for MonitorFiscal using the Gestores connection settings
        // currently saved.
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(Settings.Gestores, "MonitorFiscal", 15));
        await connection.OpenAsync();
        // ExecuteScalar returns the first column of the first row, or null when there is no row.
        return await new NpgsqlCommand(sql, connection).ExecuteScalarAsync();
    }

    [Fact]
    public async Task Engine_gets_the_enabled_certificate_and_reports_its_distribution_state()
    {
        var pfx = Pfx("senha-a1", 365);
        // Saved for branch 2 in homologacao with the flag on. The status is valid, and the CNPJ is
        // read from the certificate subject.
        var saved = await Certificates.SaveAsync(Settings.Gestores, Branch("2"), "homologacao", true, pfx, "senha-a1", default);
        Assert.Equal(("valid", "12345678000190", true), (saved.Status, saved.CertificateCnpj, saved.HasCertificate));
        // The stored PFX is kept in protected form under the dp:v1: prefix, not as raw bytes.
        Assert.StartsWith("dp:v1:", (string?)await SupportScalarAsync("select pfx_protected from monitor_fiscal_document_certificates where branch_id = '2'"));

        var company = await WithKeyAsync(Key, async () =>
        {
            // An nfe state update for company 2, branch 2. Its first NSU, 000000000000077, is what
            // engine-companies later reports as UltNsu.
            var state = new FiscalDocumentNsuUpdateDto(2, "2", "nfe", "000000000000077", "000000000000080", "138", "Documento localizado");
            // The internal update answers 204 with no body.
            Assert.Equal(HttpStatusCode.NoContent, (await Internal("distribution-state", Key, JsonContent.Create(state))).StatusCode);
            var companies = await (await Internal("engine-companies", Key)).Content.ReadFromJsonAsync<FiscalDocumentEngineCompanyDto[]>();
            // Only branch 2's entry is picked out, since other tests may leave other branches
            // stored.
            return Assert.Single(companies!, item => item.BranchId == "2");
        });
        // The engine gets the environment and the passphrase in plain form, and CteUltNsu stays
        // "0" because only the nfe state was updated.
        Assert.Equal((2, "homologacao", "senha-a1", "000000000000077", "0"), (company.CompanyId, company.SefazEnvironment, company.Passphrase, company.UltNsu, company.CteUltNsu));
        // The PFX comes back as base64 of exactly the bytes that were saved.
        Assert.Equal(Convert.ToBase64String(pfx), company.PfxBase64);
    }

    [Fact]
    public async Task Internal_routes_are_absent_without_a_configured_key_and_refuse_a_wrong_or_blank_one()
    {
        var state = JsonContent.Create(new FiscalDocumentNsuUpdateDto(1, "1", "nfe", "1", "1", "137", "Nenhum documento"));
        // With FISCAL_INTERNAL_API_KEY unset, both internal routes answer 404 even though a key
        // header is sent.
        Assert.Equal(HttpStatusCode.NotFound, (await Internal("engine-companies", Key)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Internal("distribution-state", Key, state)).StatusCode);
        // With the key set, an upper-case copy of it, a missing header and a wrong key all get
        // 401, so the key comparison is case-sensitive.
        var refused = await WithKeyAsync(Key, async () => new[]
        {
            (await Internal("engine-companies", "FISCAL-KEY-TEST")).StatusCode,
            (await Internal("engine-companies", null)).StatusCode,
            (await Internal("distribution-state", "wrong", state)).StatusCode
        });
        Assert.All(refused, status => Assert.Equal(HttpStatusCode.Unauthorized, status));
    }

    /// <summary>
    /// Builds an NFe XML around the given key, model and root element, with two items. Item 1 has
    /// ICMS00 with a value of 36.90. Item 2 has only CSOSN 500, with no ICMS value, EAN or NCM.
    /// Passing a root such as procEventoNFe turns it into what the action route treats as an event
    /// file.
    /// </summary>
    internal static string Xml(string key, string model = "55", string root = "nfeProc") => $"""
        <{root} xmlns="http://www.portalfiscal.inf.br/nfe"><NFe><infNFe Id="NFe{key}"><ide><mod>{model}</mod><serie>1</serie><nNF>4567</nNF><dhEmi>2026-03-10T10:00:00-03:00</dhEmi></ide>
        <emit><CNPJ>98765432000198</CNPJ><xNome>DISTRIBUIDORA ALFA</xNome></emit><dest><CNPJ>12345678000195</CNPJ><xNome>LOJA UM</xNome></dest>
        <det nItem="1"><prod><cProd>A1</cProd><cEAN>7890000000017</cEAN><xProd>ARROZ 5KG</xProd><NCM>10063021</NCM><CFOP>5102</CFOP><uCom>UN</uCom>
        <qCom>10.0000</qCom><vUnCom>20.50</vUnCom><vProd>205.00</vProd></prod><imposto><ICMS><ICMS00><CST>00</CST><vICMS>36.90</vICMS></ICMS00></ICMS></imposto></det>
        <det nItem="2"><prod><cProd>B2</cProd><xProd>FEIJAO 1KG</xProd><CFOP>5405</CFOP><qCom>2</qCom><vProd>16.00</vProd></prod><imposto><ICMS><ICMSSN500><CSOSN>500</CSOSN></ICMSSN500></ICMS></imposto></det>
        </infNFe></NFe></{root}>
        """;

    /// <summary>Stores a document as the engine leaves it in the support database; returns its 44-digit key.</summary>
    private Task<string> StoreDocumentAsync(string? xml = null, string documentType = "procNFe", string model = "55", bool hasXml = true) =>
        StoreDocumentAsync(Settings.Gestores, xml, documentType, model, hasXml);

    /// <summary>
    /// Inserts a downloaded document for branch 1 with a fixed issuer, recipient, number and
    /// protocol. Only the key, the document type and the XML vary between calls.
    /// </summary>
    internal static async Task<string> StoreDocumentAsync(GestoresConnectionSettingsDto gestores, string? xml = null, string documentType = "procNFe", string model = "55", bool hasXml = true)
    {
        // 20 fixed digits, 2 for the model, 3 fixed, a 13-digit random number and 6 fixed make
        // 20+2+3+13+6 = 44 digits.
        var key = $"35261298765432000198{model}001{Random.Shared.NextInt64(1_000_000_000_000, 9_999_999_999_999)}123456";
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(gestores, "MonitorFiscal", 15));
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand("""
            insert into monitor_fiscal_documents (branch_id, branch_name, branch_cnpj, access_key, document_type, status, issuer_name, issuer_cnpj,
                recipient_cnpj, series, number, issued_at, total_value, protocol, nsu, xml)
            values ('1', 'Loja 1', '12345678000195', @key, @type, 'downloaded', 'DISTRIBUIDORA ALFA', '98765432000198',
                '12345678000195', '1', '4567', '2026-03-10T10:00:00-03:00', 221, '135260000000001', '000000000000321', @xml)
            """, connection);
        command.Parameters.AddWithValue("key", key);
        command.Parameters.AddWithValue("type", documentType);
        // With hasXml false the column gets SQL NULL; otherwise it gets the given XML, or Xml
        // built around the new key and model.
        command.Parameters.AddWithValue("xml", hasXml ? xml ?? Xml(key, model) : DBNull.Value);
        await command.ExecuteNonQueryAsync();
        return key;
    }

    [Fact]
    public async Task Overview_lists_stored_documents_by_filter_and_hides_summaries_unless_asked()
    {
        var key = await StoreDocumentAsync();
        // resNFe is treated as a summary: the overview hides it unless hideSefazSummaries=false is
        // passed.
        var summary = await StoreDocumentAsync(documentType: "resNFe");
        var overview = await _client.GetFromJsonAsync<FiscalDocumentOverviewDto>($"/api/monitor/fiscal-documents/overview?accessKey={key}");
        var document = Assert.Single(overview!.Documents);
        // A stored procNFe with XML reports HasXml true, and its fiscal entry status starts as
        // pending.
        Assert.Equal((key, "55", "DISTRIBUIDORA ALFA", true, "pending"), (document.AccessKey, document.DocumentModel, document.IssuerName, document.HasXml, document.FiscalEntryStatus));
        Assert.Contains(overview.Branches, branch => branch.BranchId == "1");
        Assert.Empty((await _client.GetFromJsonAsync<FiscalDocumentOverviewDto>($"/api/monitor/fiscal-documents/overview?accessKey={summary}"))!.Documents);
        Assert.Single((await _client.GetFromJsonAsync<FiscalDocumentOverviewDto>($"/api/monitor/fiscal-documents/overview?accessKey={summary}&hideSefazSummaries=false"))!.Documents);
        // An unknown periodBasis value is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/monitor/fiscal-documents/overview?periodBasis=whenever")).StatusCode);
    }

    [Fact]
    public async Task Xml_details_and_danfe_come_from_the_stored_document()
    {
        var key = await StoreDocumentAsync();
        var route = $"/api/monitor/fiscal-documents/branches/1/documents/{key}";
        // The xml route returns the stored text unchanged.
        Assert.Equal(Xml(key), await _client.GetStringAsync($"{route}/xml"));
        var details = await _client.GetFromJsonAsync<FiscalDocumentDetailsDto>($"{route}/details");
        // The recipient name and issue time come from the XML. The hour prints as 10:00, as
        // written there, and is not shifted by the -03:00 offset.
        Assert.Equal(("LOJA UM", "10/03/2026 10:00"), (details!.RecipientName, details.IssuedAt?.ToString("dd/MM/yyyy HH:mm")));
        // Item 1 gets CST 00 and 36.90 from ICMS00, while item 2 reports its CSOSN 500 as the CST
        // and has no ICMS value.
        Assert.Equal(new[] { ("A1", "5102", "00", (decimal?)36.90m), ("B2", "5405", "500", null) },
            details.Items.Select(item => (item.ProductCode!, item.Cfop!, item.Cst!, item.IcmsValue)));
        var danfe = await _client.GetAsync($"{route}/danfe");
        Assert.Equal("application/pdf", danfe.Content.Headers.ContentType?.MediaType);
        // Latin1 maps each byte to one character, so the PDF bytes can be matched as text.
        var pdf = System.Text.Encoding.Latin1.GetString(await danfe.Content.ReadAsByteArrayAsync());
        Assert.StartsWith("%PDF", pdf);
        // The PDF must hold at least one page object.
        Assert.Matches(@"/Type\s*/Page\b", pdf);
    }

    [Fact]
    public async Task A_document_without_xml_has_no_xml_or_danfe_and_an_unknown_key_is_not_found()
    {
        var summary = await StoreDocumentAsync(documentType: "resNFe", hasXml: false);
        // Without XML the xml route answers 404 and the danfe route 503, while details still
        // answers, with HasXml false.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/monitor/fiscal-documents/branches/1/documents/{summary}/xml")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await _client.GetAsync($"/api/monitor/fiscal-documents/branches/1/documents/{summary}/danfe")).StatusCode);
        Assert.False((await _client.GetFromJsonAsync<FiscalDocumentDetailsDto>($"/api/monitor/fiscal-documents/branches/1/documents/{summary}/details"))!.HasXml);
        // The same key asked for under branch 2 gives 404, because the document was stored for
        // branch 1.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/monitor/fiscal-documents/branches/2/documents/{summary}/xml")).StatusCode);
    }

    [Fact]
    public async Task Consult_reports_the_engine_state_and_manifest_leaves_the_event_pending_for_the_engine()
    {
        var key = await StoreDocumentAsync();
        // A consult of branch 1 with no body lists the stored document among the engine state.
        var consult = await (await _client.PostAsync("/api/monitor/fiscal-documents/branches/1/consult", null)).Content.ReadFromJsonAsync<FiscalDocumentConsultResultDto>();
        Assert.Contains(consult!.Documents, document => document.AccessKey == key);

        var manifest = await _client.PostAsJsonAsync($"/api/monitor/fiscal-documents/branches/1/documents/{key}/manifest", new FiscalDocumentManifestRequestDto("210210"));
        // Manifest code 210210 is reported back as pending together with its code.
        Assert.Equal(("pending", "210210"), await manifest.Content.ReadFromJsonAsync<FiscalDocumentManifestResultDto>() is { } result ? (result.Status, result.EventCode) : default);
        // The event row is left pending in the support database for the engine to process.
        Assert.Equal("pending", await SupportScalarAsync($"select status from monitor_fiscal_document_manifest_events where access_key = '{key}'"));
        // An unrecognised event code, 999999, is answered with 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await _client.PostAsJsonAsync($"/api/monitor/fiscal-documents/branches/1/documents/{key}/manifest", new FiscalDocumentManifestRequestDto("999999"))).StatusCode);
    }

    [Fact]
    public async Task Fiscal_entry_action_refuses_an_unknown_action_and_fails_events_other_models_and_bad_keys()
    {
        // The XML's inner key is "0" and its root is procEventoNFe, while the stored row still
        // gets its own 44-digit key.
        var eventFile = await StoreDocumentAsync(xml: Xml("0", root: "procEventoNFe"));
        // Model 65 goes into both the key and the XML mod element.
        var nfce = await StoreDocumentAsync(model: "65");
        const string route = "/api/monitor/fiscal-documents/documents/actions/fiscal-entry";
        // delete is not a known action, so the whole request gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync(route, new FiscalDocumentFiscalEntryActionRequestDto("delete", [new("1", eventFile)]))).StatusCode);
        // A send over an event file, a model 65 document and the 3-character key "123" fails all
        // three, and the overall status is failed.
        var result = await (await _client.PostAsJsonAsync(route, new FiscalDocumentFiscalEntryActionRequestDto("send",
            [new("1", eventFile), new("1", nfce), new("1", "123")]))).Content.ReadFromJsonAsync<FiscalDocumentFiscalEntryActionResultDto>();
        Assert.Equal(("failed", 3), (result!.Status, result.Failed));
        // The item messages follow the request order: the event file first, then the model 65
        // document.
        Assert.Contains("evento", result.Items[0].Message);
        Assert.Contains("Modelo detectado: 65", result.Items[1].Message);
    }

    [Fact]
    public async Task A_launch_that_fails_for_a_note_already_in_Gestores_reports_its_entry_and_marks_the_document()
    {
        var key = await StoreDocumentAsync();
        // A random id between 1,000,000,000 and 9,000,000,000 for a Gestores entry note that
        // carries this document's key.
        var entryId = Random.Shared.NextInt64(1_000_000_000, 9_000_000_000);
        await using (var gestores = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(Settings.Gestores)))
        {
            await gestores.OpenAsync();
            // The note is inserted directly, so the key already has an entry in Gestores when
            // launch runs.
            await new NpgsqlCommand($"insert into mv_nota_entrada (id_nota_ent, cod_filial, chave, sit) values ({entryId}, 1, '{key}', 'A')", gestores).ExecuteNonQueryAsync();
        }

        var result = await (await _client.PostAsJsonAsync("/api/monitor/fiscal-documents/documents/actions/fiscal-entry",
            new FiscalDocumentFiscalEntryActionRequestDto("launch", [new("1", key)]))).Content.ReadFromJsonAsync<FiscalDocumentFiscalEntryActionResultDto>();
        // The launch is reported as launched, carrying the existing note's id.
        Assert.Equal(("launched", (long?)entryId), (result!.Items[0].Status, result.Items[0].GestoresEntryId));
        // The document row is marked launched and stores that Gestores entry id.
        Assert.Equal(entryId, await SupportScalarAsync($"select gestores_entry_id from monitor_fiscal_documents where access_key = '{key}' and fiscal_entry_status = 'launched'"));
    }

    [Fact]
    public async Task Certificate_needs_its_passphrase_reports_expiry_and_is_missing_once_deleted()
    {
        var branch = Branch("1");
        // The PFX was exported under another passphrase, so saving it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Certificates.SaveAsync(Settings.Gestores, branch, "producao", true, Pfx("certa", 30), "errada", default));

        // With validDays -1 the certificate ended a day ago, and it is saved with status expired.
        var expired = await Certificates.SaveAsync(Settings.Gestores, branch, "producao", true, Pfx("a1", -1), "a1", default);
        Assert.Equal("expired", expired.Status);
        await Certificates.DeleteAsync(Settings.Gestores, "1", default);
        // After deletion, branch 1's status is missing with no certificate.
        var status = Assert.Single(await Certificates.GetStatusesAsync(Settings.Gestores, [branch], default));
        Assert.Equal(("missing", false), (status.Status, status.HasCertificate));
    }
}

/// <summary>C100/C170 sends of Gestores entry notes to the MixFiscal stand-in (SpedFactory: token of branch 1).</summary>
public sealed class FiscalDocumentSendTests(SpedFactory sped) : IClassFixture<SpedFactory>
{
    /// <summary>
    /// Services come from SpedFactory's app, not from MivaNiaFactory.
    /// </summary>
    private IFiscalDocumentSendService Send => sped.App.Services.GetRequiredService<IFiscalDocumentSendService>();
    /// <summary>
    /// Branch 1 carries SpedFactory.Token as its integration token.
    /// </summary>
    private static readonly BranchIntegrationSettingsDto Branch1 = new("1", "Loja 1", "12345678000195", "SP", SpedFactory.Token, true, "producao", "", "");
    /// <summary>
    /// The factory's settings narrowed to branch 1, built anew on each access.
    /// </summary>
    private IntegrationSettingsDto Settings => sped.Settings() with { Branches = [Branch1] };

    /// <summary>
    /// Runs SQL against Gestores with named parameters, and one string may hold several statements.
    /// </summary>
    private async Task GestoresAsync(string sql, params (string Name, object Value)[] parameters)
    {
        await using var db = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(Settings.Gestores));
        await db.OpenAsync();
        await using var command = new NpgsqlCommand(sql, db);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync();
    }

    private async Task<(long Id, string Key, DateTime Date)> NoteAsync(decimal cost)
    {
        // A random 10-digit id; the note uses it, its first item uses it, and its second item uses
        // id + 1.
        var id = Random.Shared.NextInt64(1_000_000_000, 9_000_000_000);
        // 25 fixed digits, the 10-digit id and 9 fixed digits make exactly 44, so the slice keeps
        // the whole string.
        var key = $"3526121234567800019555001{id:D10}123456789"[..44];
        // A random day within 3000 days of a far-future base date, so a period send for that one
        // day picks up only this note.
        var date = new DateTime(2090, 1, 1).AddDays(Random.Shared.Next(3000));
        // Item 1 takes the given p_custo and item 2 a fixed 10.2; the note total of 150 equals the
        // item totals, 100 + 50.
        await GestoresAsync("""
            insert into mv_nota_entrada (id_nota_ent, cod_filial, numero, modelo, serie, data_emissao, chave, total_nota, sit, situacao_documento, id_pessoa)
            values (@id, 1, 321, '55', '1', @date, @key, 150, 'A', '00', 7);
            insert into mv_nota_entrada_itens (id_item, id_nota_ent, item, cod_item, desc_item, cfop, quantidade, total, cst_icms, p_compra, p_custo)
            values (@id, @id, 1, '1', 'ARROZ', '1102', 10, 100, '00', 9.5, @cost), (@id + 1, @id, 2, '2', 'FEIJAO', '1102', 5, 50, '00', 9, 10.2);
            """, ("id", id), ("date", date), ("key", key), ("cost", cost));
        return (id, key, date);
    }

    /// <summary>
    /// Items are deleted before the note that owns them.
    /// </summary>
    private Task DeleteAsync(long id) => GestoresAsync("delete from mv_nota_entrada_itens where id_nota_ent = @id; delete from mv_nota_entrada where id_nota_ent = @id", ("id", id));

    [Fact]
    public async Task Entry_notes_go_as_C100_with_C170_items_and_the_next_send_starts_after_the_cursor()
    {
        var note = await NoteAsync(10.4m);
        try
        {
            // The branch's cursor just before this note (the stand-in MixFiscal drops a connection now and then: few posts).
            await using (var support = new NpgsqlConnection(DatabaseConnectionStrings.Support(Settings.Gestores, "MonitorFiscal", 15)))
            {
                await support.OpenAsync();
                // Upserts branch 1's send cursor to the day before the note, with an empty
                // document key.
                await using var cursor = new NpgsqlCommand("""
                    insert into monitor_fiscal_document_send_state (branch_id, cursor_date, cursor_document_key) values ('1', @date, '')
                    on conflict (branch_id) do update set cursor_date = @date, cursor_document_key = ''
                    """, support);
                cursor.Parameters.AddWithValue("date", note.Date.AddDays(-1));
                await cursor.ExecuteNonQueryAsync();
            }

            // The send from that cursor reports exactly one document.
            Assert.Equal(1, await Send.SendForBranchAsync(Settings, 0, Branch1, default));
            var records = sped.Posted().GetProperty("records");
            var c100 = Assert.Single(records.GetProperty("sped/c100_documentofiscal").EnumerateArray(), r => r.GetProperty("chv_nfe").GetString() == note.Key);
            // ind_oper is 0 and num_doc is the note's 321, while valor_doc is its total of 150.
            Assert.Equal(("12345678000195", "0", "321", 150m), (c100.GetProperty("cnpj_empresa").GetString(), c100.GetProperty("ind_oper").GetString(), c100.GetProperty("num_doc").GetString(), c100.GetProperty("valor_doc").GetDecimal()));
            var items = records.GetProperty("sped/c170").EnumerateArray().Where(r => r.GetProperty("chv_nfe").GetString() == note.Key).ToArray();
            // custo_com_imposto_erp carries each item's p_custo: the 10.4 passed in, then the
            // fixed 10.2.
            Assert.Equal(new[] { 10.4m, 10.2m }, items.Select(i => i.GetProperty("custo_com_imposto_erp").GetDecimal()));

            // The first send moved the cursor past the note, so a second send finds nothing. A
            // period send for the note's day ignores the cursor and sends the note again.
            Assert.Equal(0, await Send.SendForBranchAsync(Settings, 0, Branch1, default));
            Assert.Equal(1, await Send.SendPeriodForAllEnabledBranchesAsync(Settings, 0, note.Date, note.Date, default));
        }
        finally
        {
            await DeleteAsync(note.Id);
        }
    }

    [Fact]
    public async Task Fiscal_entry_action_sends_the_stored_NFe_to_MixFiscal_through_the_fiscal_entry_service()
    {
        var monitor = sped.App.Services.GetRequiredService<IMonitorDataService>();
        var saved = monitor.GetSettings();
        monitor.SaveSettings(Settings with { FiscalEntry = saved.FiscalEntry with { Enabled = true, BaseUrl = sped.BaseUrl } });
        try
        {
            var key = await FiscalDocumentsTests.StoreDocumentAsync(Settings.Gestores);
            // The second item names branch " 1" with a leading space, and the key with a dot after
            // its first four digits. Both normalise to the first item, so Requested is 2 but
            // Processed is 1.
            var response = await sped.App.CreateClient().PostAsJsonAsync("/api/monitor/fiscal-documents/documents/actions/fiscal-entry",
                new FiscalDocumentFiscalEntryActionRequestDto("send_to_fiscal_entry", [new("1", key), new(" 1", $"{key[..4]}.{key[4..]}")]));
            var result = await response.Content.ReadFromJsonAsync<FiscalDocumentFiscalEntryActionResultDto>();
            // If the status is not success, the first item's message becomes the assertion text.
            Assert.True(result!.Status == "success", result.Items[0].Message);
            Assert.Equal((2, 1), (result.Requested, result.Processed));
            Assert.Contains(key, result.Items[0].Message);
        }
        finally
        {
            monitor.SaveSettings(saved);
        }
    }

    [Fact]
    public async Task An_item_without_cost_stops_the_send_before_MixFiscal()
    {
        // Item 1 is given a cost of 0.
        var note = await NoteAsync(0m);
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Send.SendPeriodForAllEnabledBranchesAsync(Settings, 0, note.Date, note.Date, default));
            Assert.Contains("fora do contrato", error.Message);
        }
        finally
        {
            await DeleteAsync(note.Id);
        }
    }
}
