/*
 * End-to-end HTTP tests against the processes started by CoreApiFixture. One fixture serves the
 * whole class, so stored settings, import batches, the cached staff token and the Gestores data
 * carry over between tests, which run one at a time. Each test signs in through the fixture, calls
 * Core.Api routes and checks status codes and JSON fields. It covers sign-in with 2FA, tenant
 * headers, staff-only settings, certificate upload, Gestores reads via MivaNia, product flows
 * through the Remote Engine, CSV import batches and migration jobs. ReadAsync turns a call into a
 * status and body pair, and Csv builds the multipart uploads.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Core.Api.Tests;

/// <summary>
/// xUnit builds the fixture once and passes the same instance to every test in this class.
/// </summary>
public sealed class CoreApiTests(CoreApiFixture core) : IClassFixture<CoreApiFixture>
{
    /// <summary>
    /// Awaits the call and disposes the response. An empty body becomes a default JsonElement
    /// (Undefined), so status-only checks still work. A non-empty body is parsed and cloned so the
    /// element does not depend on the parsed document.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> ReadAsync(Task<HttpResponseMessage> call)
    {
        using var response = await call;
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>
    /// The CSV goes in a part named "file" with filename produtos.csv. Each extra pair becomes a
    /// plain form field, e.g. ("branchId", "1").
    /// </summary>
    private static MultipartFormDataContent Csv(string text, params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(text)), "file", "produtos.csv" } };
        foreach (var (name, value) in fields)
        {
            form.Add(new StringContent(value), name);
        }

        return form;
    }

    [Fact]
    public async Task Home_page_and_health_answer()
    {
        Assert.Contains("CORE API ativa", await core.Anonymous.GetStringAsync("/"));
        var (status, health) = await ReadAsync(core.Anonymous.GetAsync("/api/health"));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("ok", health.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Automatic_https_serves_the_api_with_a_key_file_only_its_account_reads()
    {
        // A folder outside the fixture's temp folder; the test deletes it itself at the end.
        var directory = Path.Combine(Path.GetTempPath(), "core-api-tests", Guid.NewGuid().ToString("N"));
        using var https = core.StartWithAutomaticHttps(directory);

        Assert.Equal(HttpStatusCode.OK, (await https.GetAsync("/api/health")).StatusCode);
        // The created PFX must be readable and writable by its owner only (mode 0600), with no
        // group or other bits.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(directory, "core-local.pfx")));
        Directory.Delete(directory, true);
    }

    [Fact]
    public async Task One_login_with_2fa_then_context_selects_the_business_group()
    {
        // Logs in by hand rather than through TokenAsync, to inspect the validation block of the
        // verify answer.
        var (_, login) = await ReadAsync(core.Anonymous.PostAsJsonAsync("/api/one/login", new { email = "suporte@garrobex.example", password = "suporte-123" }));
        var challenge = login.GetProperty("response").GetProperty("challengeId").GetString();
        var (status, verified) = await ReadAsync(core.Anonymous.PostAsJsonAsync($"/api/one/2fa/challenges/{challenge}/verify", new { code = core.CodeFor(challenge!) }));
        Assert.Equal(HttpStatusCode.OK, status);
        // After 2FA, this account still has to choose a business group before it has a tenant
        // context.
        Assert.True(verified.GetProperty("validation").GetProperty("requiresTenantSelection").GetBoolean());

        var token = verified.GetProperty("response").GetProperty("accessToken").GetString()!;
        var client = core.As(token);
        // Selecting group 1 returns the principal CNPJ of that tenant.
        var (_, context) = await ReadAsync(client.PostAsJsonAsync("/api/one/context", new { businessGroupId = 1 }));
        Assert.Equal("12345678000195", context.GetProperty("validation").GetProperty("context").GetProperty("principalCnpj").GetString());
        Assert.Equal(HttpStatusCode.OK, (await ReadAsync(client.GetAsync("/api/one/access-context"))).Status);
        // The same token without the group header is refused with 403, so the header is needed on
        // each request, not only at context selection.
        client.DefaultRequestHeaders.Remove("X-One-Business-Group-Id");
        Assert.Equal(HttpStatusCode.Forbidden, (await ReadAsync(client.GetAsync("/api/one/access-context"))).Status);

        // A wrong password is answered with 400, not 401.
        var (refused, _) = await ReadAsync(core.Anonymous.PostAsJsonAsync("/api/one/login", new { email = "suporte@garrobex.example", password = "errada" }));
        Assert.Equal(HttpStatusCode.BadRequest, refused);
    }

    [Fact]
    public async Task Settings_are_read_and_saved_by_staff_only()
    {
        var staff = await core.StaffAsync();
        var (_, settings) = await ReadAsync(staff.GetAsync("/api/settings"));
        // Round-trips the whole document through a dictionary, so every section read is sent back
        // unchanged except "product".
        var changed = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(settings.GetRawText())!;
        changed["product"] = JsonSerializer.SerializeToElement(new { useGs1Description = true });
        Assert.Equal(HttpStatusCode.OK, (await ReadAsync(staff.PutAsJsonAsync("/api/settings", changed))).Status);
        var (_, saved) = await ReadAsync(staff.GetAsync("/api/settings"));
        Assert.True(saved.GetProperty("product").GetProperty("useGs1Description").GetBoolean());
        // The MixFiscal token written by the fixture is returned to staff as is and survives the
        // PUT.
        Assert.Equal("mixfiscal-local-token", saved.GetProperty("mixFiscal").GetProperty("token").GetString());

        // The operator is a signed-in non-staff user, so both read and write get 403, while
        // anonymous calls get 401.
        var operador = core.As(await core.TokenAsync("operador@mercado.example", "operador-123"));
        Assert.Equal(HttpStatusCode.Forbidden, (await ReadAsync(operador.GetAsync("/api/settings"))).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await ReadAsync(operador.PutAsJsonAsync("/api/settings", changed))).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await ReadAsync(core.Anonymous.GetAsync("/api/settings"))).Status);
    }

    [Fact]
    public async Task Gtin_certificate_is_uploaded_reported_and_removed()
    {
        using var rsa = RSA.Create(2048);
        // Valid from a day back so the certificate is already in force when uploaded.
        using var certificate = new CertificateRequest("CN=MERCADO EXEMPLO LTDA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var staff = await core.StaffAsync();
        // The PFX is exported with one password and uploaded with another, so the server cannot
        // open it and answers 400.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(certificate.Export(X509ContentType.Pfx, "senha-a1")), "file", "a1.pfx" },
            { new StringContent("errada"), "password" }
        };
        Assert.Equal(HttpStatusCode.BadRequest, (await ReadAsync(staff.PostAsync("/api/settings/sefaz-gtin-certificate", form))).Status);

        form = new MultipartFormDataContent
        {
            { new ByteArrayContent(certificate.Export(X509ContentType.Pfx, "senha-a1")), "file", "a1.pfx" },
            { new StringContent("senha-a1"), "password" }
        };
        // The second upload sends the matching password and is reported as configured.
        Assert.True((await ReadAsync(staff.PostAsync("/api/settings/sefaz-gtin-certificate", form))).Body.GetProperty("configured").GetBoolean());
        var (_, status) = await ReadAsync(staff.GetAsync("/api/settings/sefaz-gtin-certificate"));
        // The status reports the certificate's subject name as set in the request above.
        Assert.Equal("CN=MERCADO EXEMPLO LTDA", status.GetProperty("subject").GetString());
        await ReadAsync(staff.DeleteAsync("/api/settings/sefaz-gtin-certificate"));
        // After the delete, the same status route reports no certificate configured.
        Assert.False((await ReadAsync(staff.GetAsync("/api/settings/sefaz-gtin-certificate"))).Body.GetProperty("configured").GetBoolean());
    }

    [Fact]
    public async Task Gestores_status_sequences_branches_and_brands_come_from_MivaNia()
    {
        var staff = await core.StaffAsync();
        var (_, status) = await ReadAsync(staff.GetAsync("/api/gestores/status"));
        Assert.True(status.GetProperty("connected").GetBoolean());
        var (_, sequences) = await ReadAsync(staff.GetAsync("/api/gestores/sequences/status?branch=1"));
        // Branch 1 reports cadastro branch 1, the value the fixture wrote into settings.json.
        Assert.Equal(1, sequences.GetProperty("cadastroBranch").GetInt32());
        // The sequences status refuses kind=pessoas with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await ReadAsync(staff.GetAsync("/api/gestores/sequences/status?branch=1&kind=pessoas"))).Status);

        // One's scope for group 1 holds the CNPJs of branches 1 and 3 only.
        var (_, branches) = await ReadAsync(staff.GetAsync("/api/gestores/branches"));
        // The branch list is filtered by the tenant's scope: branch 1 is present and branch 2 is
        // left out.
        Assert.Contains(1, branches.GetProperty("branches").EnumerateArray().Select(branch => branch.GetProperty("code").GetInt32()));
        Assert.DoesNotContain(2, branches.GetProperty("branches").EnumerateArray().Select(branch => branch.GetProperty("code").GetInt32()));
        var (brandsStatus, brands) = await ReadAsync(staff.GetAsync("/api/gestores/brands"));
        Assert.Equal(HttpStatusCode.OK, brandsStatus);
        // Only the shape is checked; the brands array may be empty.
        Assert.Equal(JsonValueKind.Array, brands.GetProperty("brands").ValueKind);
    }

    [Fact]
    public async Task Products_with_a_bearer_go_through_the_RemoteEngine_and_lookup_falls_back_locally()
    {
        // The RemoteEngine stand-in posts the job back to Core.Api without a bearer; off Windows
        // Core.Api refuses that (401), the job fails, search reports it and lookup falls back locally.
        var operador = core.As(await core.TokenAsync("operador@mercado.example", "operador-123"));
        var (searchStatus, search) = await ReadAsync(operador.PostAsJsonAsync("/api/products/search", new { query = "LEITE", ufSaida = "SP", branch = 1 }));
        // Search has no local fallback, so the Remote Engine failure reaches the caller as 400
        // with the 401 in its message.
        Assert.Equal(HttpStatusCode.BadRequest, searchStatus);
        Assert.Contains("401", search.GetProperty("message").GetString());
        // The barcode availability check also depends on the failed job and answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await ReadAsync(operador.PostAsJsonAsync("/api/products/barcode-availability", new { barcode = "7891000100103", branch = 1 }))).Status);

        // Lookup falls back to local data: the candidate still carries an NCM, and its gestores
        // status records the Remote Engine failure.
        var (lookupStatus, candidate) = await ReadAsync(operador.PostAsJsonAsync("/api/products/lookup", new { query = "7891000100103", ufSaida = "SP", branch = 1 }));
        Assert.Equal(HttpStatusCode.OK, lookupStatus);
        Assert.Equal("04029900", candidate.GetProperty("ncm").GetString());
        Assert.Contains("Gestores local indisponivel via RemoteEngine", candidate.GetProperty("gestores").GetProperty("status").GetString());
        // A barcode with no local data either leaves the fallback empty, which is answered with
        // 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await ReadAsync(operador.PostAsJsonAsync("/api/products/lookup", new { query = "7890000000000", ufSaida = "SP", branch = 1 }))).Status);

        // Branch 2's CNPJ is not in the operator's One scope.
        var product = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(candidate.GetRawText())!;
        Assert.Equal(HttpStatusCode.Forbidden, (await ReadAsync(operador.PostAsJsonAsync("/api/products/register", new { product, branch = 2 }))).Status);
        // Branch 1 is in scope, but the barcode already exists there, so registration is refused
        // with status barcode_in_use.
        var (registerStatus, registered) = await ReadAsync(operador.PostAsJsonAsync("/api/products/register", new { product, branch = 1 }));
        Assert.Equal(HttpStatusCode.BadRequest, registerStatus);
        Assert.Equal("barcode_in_use", registered.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Csv_preview_and_a_batch_through_confirm_and_commit()
    {
        var staff = await core.StaffAsync();
        // "789" plus ten random digits makes a 13-digit barcode that is unlikely to exist already
        // in the shared database.
        var barcode = "789" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        // Row 2 is valid with an empty NCM and a decimal-comma price. Row 3 has a 3-digit barcode,
        // a 1-digit NCM and a non-numeric price, so it fails.
        var csv = $"codigo_barras;descricao;ncm;preco_venda\n{barcode};BISCOITO TESTE 200G;;4,50\n123;SEM NCM;1;x\n";
        var (_, preview) = await ReadAsync(staff.PostAsync("/api/imports/products/csv/preview", Csv(csv)));
        Assert.Equal(1, preview.GetProperty("validRows").GetInt32());
        Assert.Equal(1, preview.GetProperty("errorRows").GetInt32());

        // Sending branchId makes the preview a stored batch with an id, unlike the plain preview
        // above.
        var (_, batch) = await ReadAsync(staff.PostAsync("/api/imports/products/csv/batches/preview", Csv(csv, ("branchId", "1"))));
        var id = batch.GetProperty("batchId").GetString();
        // One row is pending fiscal review: the valid row, which has no NCM.
        Assert.Equal(1, (await ReadAsync(staff.GetAsync($"/api/imports/batches/{id}/fiscal-review/pending"))).Body.GetProperty("pending").GetInt32());
        var (_, review) = await ReadAsync(staff.PostAsJsonAsync($"/api/imports/batches/{id}/fiscal-review/lookup", new { rowNumber = 2, query = "7891000100103", ufSaida = "SP" }));
        Assert.Equal("04029900", review.GetProperty("lookupResult").GetProperty("ncm").GetString());
        // Commit before confirm-preview is refused with 409 and status "refused".
        var (refusedStatus, refused) = await ReadAsync(staff.PostAsync($"/api/imports/batches/{id}/commit?branch=1", null));
        Assert.Equal(HttpStatusCode.Conflict, refusedStatus);
        Assert.Equal("refused", refused.GetProperty("status").GetString());
        Assert.Equal("waiting_confirmation", (await ReadAsync(staff.PostAsync($"/api/imports/batches/{id}/confirm-preview", null))).Body.GetProperty("status").GetString());
        // The plan creates one product: the valid row.
        var (_, plan) = await ReadAsync(staff.GetAsync($"/api/imports/batches/{id}/commit-plan?branch=1"));
        Assert.Equal(1, plan.GetProperty("createCount").GetInt32());
        var (committedStatus, committed) = await ReadAsync(staff.PostAsync($"/api/imports/batches/{id}/commit?branch=1", null));
        Assert.Equal(HttpStatusCode.OK, committedStatus);
        Assert.Equal(1, committed.GetProperty("created").GetInt32());
        // The stored batch now reads "committed".
        Assert.Equal("committed", (await ReadAsync(staff.GetAsync($"/api/imports/batches/{id}"))).Body.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Migration_catalog_sql_validation_remote_job_and_preview_job_with_its_callback()
    {
        var staff = await core.StaffAsync();
        var (_, catalog) = await ReadAsync(staff.GetAsync("/api/migration/catalog"));
        Assert.NotEmpty(catalog.GetProperty("querySets").EnumerateArray());
        // Version 2 of this query set is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await ReadAsync(staff.GetAsync("/api/migration/query-sets/qs-varejo-plus-7-produtos/versions/2"))).Status);
        Assert.Equal(HttpStatusCode.OK, (await ReadAsync(staff.PostAsJsonAsync("/api/migration/sql/validate", new { sql = "select * from produto" }))).Status);
        // A single select passes validation, while a second statement after a semicolon is
        // refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await ReadAsync(staff.PostAsJsonAsync("/api/migration/sql/validate", new { sql = "select 1; drop table produto" }))).Status);

        // The caller picks the job id, and the answer echoes it back.
        var jobId = Guid.NewGuid().ToString("N");
        var (_, job) = await ReadAsync(staff.PostAsJsonAsync("/api/remote-engine/jobs", new
        {
            jobId, capability = "core.gestores.brands.list", mode = "lookup", cnpj = "12345678000195", storeId = 101,
            payload = new { endpoint = "/api/local/gestores/brands", request = new { } }
        }));
        Assert.Equal(jobId, job.GetProperty("jobId").GetString());

        var (_, submitted) = await ReadAsync(staff.PostAsJsonAsync("/api/migration/database/preview-jobs", new
        {
            cnpj = "12345678000195", storeId = 101, branchId = 1, querySetId = "qs-varejo-plus-7-produtos", queryVersion = 1
        }));
        Assert.True(submitted.GetProperty("submitted").GetBoolean());
        var previewJob = submitted.GetProperty("jobId").GetString();
        JsonElement saved = default;
        // Polls every 200 ms, up to 50 times (about 10 s), until a batch carrying this migration
        // job id appears. If none appears, saved stays Undefined and the next GetProperty throws.
        for (var i = 0; i < 50 && saved.ValueKind != JsonValueKind.Object; i++)
        {
            await Task.Delay(200);
            var (_, list) = await ReadAsync(staff.GetAsync("/api/imports/batches"));
            // TryGetProperty skips batches from CSV imports, which carry no migrationJobId.
            saved = list.GetProperty("batches").EnumerateArray().FirstOrDefault(batch => batch.TryGetProperty("migrationJobId", out var migrationJob) && migrationJob.GetString() == previewJob);
        }

        Assert.Equal("database", saved.GetProperty("source").GetString());
        // The result callback for a preview job needs a bearer; an anonymous post gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await ReadAsync(core.Anonymous.PostAsJsonAsync($"/api/migration/database/preview-jobs/{previewJob}/result", new { status = "completed" }))).Status);
    }

    [Fact]
    public async Task Gone_imports_answer_410_and_routes_without_bearer_401()
    {
        // Retired customer and payables imports answer 410 even to anonymous callers, before any
        // bearer check.
        Assert.Equal(HttpStatusCode.Gone, (await ReadAsync(core.Anonymous.PostAsync("/api/imports/customers/csv/preview", Csv("nome\nA\n")))).Status);
        Assert.Equal(HttpStatusCode.Gone, (await ReadAsync(core.Anonymous.PostAsync("/api/imports/payables/csv/batches/preview", Csv("valor\n1\n")))).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await ReadAsync(core.Anonymous.GetAsync("/api/imports/batches"))).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await ReadAsync(core.Anonymous.PostAsJsonAsync("/api/products/lookup", new { query = "7891000100103", ufSaida = "SP" }))).Status);
        // /api/local/* answers only on Windows from loopback.
        Assert.Equal(HttpStatusCode.Forbidden, (await ReadAsync(core.Anonymous.PostAsync("/api/local/gestores/branches", null))).Status);
    }
}
