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
    private const string Key = "fiscal-key-test";
    private readonly HttpClient _client = Start(factory);

    private static HttpClient Start(MivaNiaFactory factory)
    {
        factory.StartServer();
        return factory.CreateClient();
    }

    private IntegrationSettingsDto Settings => factory.Services.GetRequiredService<IMonitorDataService>().GetSettings();
    private IFiscalDocumentCertificateService Certificates => factory.Services.GetRequiredService<IFiscalDocumentCertificateService>();

    private static BranchIntegrationSettingsDto Branch(string id) => new(id, $"Loja {id}", "12345678000190", "SP", "", true, "producao", "", "");

    private static byte[] Pfx(string passphrase, int validDays)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=LOJA TESTE:12345678000190", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-400), DateTimeOffset.UtcNow.AddDays(validDays));
        return certificate.Export(X509ContentType.Pfx, passphrase);
    }

    private Task<HttpResponseMessage> Internal(string route, string? key, HttpContent? body = null)
    {
        var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, $"/api/fiscal-documents/internal/{route}") { Content = body };
        if (key is not null) request.Headers.Add("X-Fiscal-Internal-Key", key);
        return _client.SendAsync(request);
    }

    private async Task<T> WithKeyAsync<T>(string? key, Func<Task<T>> action)
    {
        Environment.SetEnvironmentVariable("FISCAL_INTERNAL_API_KEY", key);
        try { return await action(); }
        finally { Environment.SetEnvironmentVariable("FISCAL_INTERNAL_API_KEY", null); }
    }

    private async Task<object?> SupportScalarAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(Settings.Gestores, "MonitorFiscal", 15));
        await connection.OpenAsync();
        return await new NpgsqlCommand(sql, connection).ExecuteScalarAsync();
    }

    [Fact]
    public async Task Engine_gets_the_enabled_certificate_and_reports_its_distribution_state()
    {
        var pfx = Pfx("senha-a1", 365);
        var saved = await Certificates.SaveAsync(Settings.Gestores, Branch("2"), "homologacao", true, pfx, "senha-a1", default);
        Assert.Equal(("valid", "12345678000190", true), (saved.Status, saved.CertificateCnpj, saved.HasCertificate));
        Assert.StartsWith("dp:v1:", (string?)await SupportScalarAsync("select pfx_protected from monitor_fiscal_document_certificates where branch_id = '2'"));

        var company = await WithKeyAsync(Key, async () =>
        {
            var state = new FiscalDocumentNsuUpdateDto(2, "2", "nfe", "000000000000077", "000000000000080", "138", "Documento localizado");
            Assert.Equal(HttpStatusCode.NoContent, (await Internal("distribution-state", Key, JsonContent.Create(state))).StatusCode);
            var companies = await (await Internal("engine-companies", Key)).Content.ReadFromJsonAsync<FiscalDocumentEngineCompanyDto[]>();
            return Assert.Single(companies!, item => item.BranchId == "2");
        });
        Assert.Equal((2, "homologacao", "senha-a1", "000000000000077", "0"), (company.CompanyId, company.SefazEnvironment, company.Passphrase, company.UltNsu, company.CteUltNsu));
        Assert.Equal(Convert.ToBase64String(pfx), company.PfxBase64);
    }

    [Fact]
    public async Task Internal_routes_are_absent_without_a_configured_key_and_refuse_a_wrong_or_blank_one()
    {
        var state = JsonContent.Create(new FiscalDocumentNsuUpdateDto(1, "1", "nfe", "1", "1", "137", "Nenhum documento"));
        Assert.Equal(HttpStatusCode.NotFound, (await Internal("engine-companies", Key)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Internal("distribution-state", Key, state)).StatusCode);
        var refused = await WithKeyAsync(Key, async () => new[]
        {
            (await Internal("engine-companies", "FISCAL-KEY-TEST")).StatusCode,
            (await Internal("engine-companies", null)).StatusCode,
            (await Internal("distribution-state", "wrong", state)).StatusCode
        });
        Assert.All(refused, status => Assert.Equal(HttpStatusCode.Unauthorized, status));
    }

    [Fact]
    public async Task Certificate_needs_its_passphrase_reports_expiry_and_is_missing_once_deleted()
    {
        var branch = Branch("1");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Certificates.SaveAsync(Settings.Gestores, branch, "producao", true, Pfx("certa", 30), "errada", default));

        var expired = await Certificates.SaveAsync(Settings.Gestores, branch, "producao", true, Pfx("a1", -1), "a1", default);
        Assert.Equal("expired", expired.Status);
        await Certificates.DeleteAsync(Settings.Gestores, "1", default);
        var status = Assert.Single(await Certificates.GetStatusesAsync(Settings.Gestores, [branch], default));
        Assert.Equal(("missing", false), (status.Status, status.HasCertificate));
    }
}
