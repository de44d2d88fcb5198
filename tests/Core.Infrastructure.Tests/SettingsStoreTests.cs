/*
 * Tests the file-based settings stores and CoreSecretProtector, each test running in its own
 * CORE_DATA_DIR. Secrets saved through FileCoreSettingsStore land in settings.json in protected
 * form and read back as plain text, and a blank secret on save keeps the stored one. Unlike
 * GetCoreAsync, GetAsync fills the Gestores connection from the conexao.xml the settings point to,
 * and it fails when that file is missing or lacks NOM_SVR. The last tests cover the protector's
 * prefix and entropy binding, and SefazGtinCertificateStore.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Core.Domain.Settings;
using Core.Infrastructure.Settings;

namespace Core.Infrastructure.Tests;

public sealed class SettingsStoreTests
{
    /// <summary>
    /// Initialised per test instance, so each test gets its own empty directory.
    /// </summary>
    private readonly string _root = StandIn.TempDir();

    public SettingsStoreTests()
    {
        // xUnit runs this constructor before every test, so each test points the stores at its own
        // directory.
        Environment.SetEnvironmentVariable("CORE_DATA_DIR", _root);
        // Clears the variable so the stores run without an explicitly set secret key.
        Environment.SetEnvironmentVariable("CORE_SETTINGS_SECRET_KEY", null);
    }

    private string WriteConexao(string attributes)
    {
        var path = Path.Combine(_root, "conexao.xml");
        // Writes a one-row DATAPACKET; the row's attributes are what GetAsync reads as server,
        // port, database, user and password.
        File.WriteAllText(path, $"<DATAPACKET><ROWDATA><ROW {attributes} /></ROWDATA></DATAPACKET>");
        return path;
    }

    [Fact]
    public async Task Saves_secrets_protected_and_reads_the_gestores_server_from_conexao_xml()
    {
        // The XML password differs from the saved one so the test can tell which source GetAsync
        // uses.
        var xml = WriteConexao("NOM_SVR=\"db.loja\" NUM_POR=\"5433\" NOM_DB=\"gestores\" NOM_USU=\"garrobex\" SENHA=\"senha-xml\"");
        await new FileCoreSettingsStore().SaveAsync(new CoreSettings
        {
            MixFiscal = new MixFiscalSettings { Token = "token-mix" },
            Gestores = new GestoresSettings { ConnectionXmlPath = xml, Password = "senha-salva" }
        }, CancellationToken.None);

        var saved = await File.ReadAllTextAsync(Path.Combine(_root, "settings.json"));
        Assert.DoesNotContain("token-mix", saved);
        Assert.DoesNotContain("senha-salva", saved);
        // Each secret is replaced in the file by its protected form, which carries the aesgcm:v1:
        // prefix.
        Assert.Contains("aesgcm:v1:", saved);

        // A second store instance reads the file, so the values below come from disk and not from
        // the first instance.
        var store = new FileCoreSettingsStore();
        var core = await store.GetCoreAsync(CancellationToken.None);
        Assert.Equal("token-mix", core.MixFiscal.Token);
        Assert.Equal("senha-salva", core.Gestores.Password);
        // The tax rules were never set in the save, yet they come back with as many entries as
        // DefaultIcmsCfopRules.All.
        Assert.Equal(DefaultIcmsCfopRules.All.Count, core.Tax.IcmsCfopRules.Count);

        // GetAsync takes the host, the port (parsed to 5433), the database, the user and the
        // password from conexao.xml. There the XML password wins over the saved one that
        // GetCoreAsync returned above.
        var settings = await store.GetAsync(CancellationToken.None);
        Assert.Equal(("db.loja", 5433, "gestores", "garrobex", "senha-xml"),
            (settings.Gestores.Host, settings.Gestores.Port, settings.Gestores.Database, settings.Gestores.Username, settings.Gestores.Password));
    }

    [Fact]
    public async Task Saving_blank_secrets_keeps_the_saved_ones()
    {
        var store = new FileCoreSettingsStore();
        await store.SaveAsync(new CoreSettings { MixFiscal = new MixFiscalSettings { Token = "token-mix" } }, CancellationToken.None);
        // The second save carries no token: the stored token survives and the new BaseUrl is
        // taken.
        await store.SaveAsync(new CoreSettings { MixFiscal = new MixFiscalSettings { BaseUrl = "http://127.0.0.1:1" } }, CancellationToken.None);

        var core = await store.GetCoreAsync(CancellationToken.None);
        Assert.Equal(("token-mix", "http://127.0.0.1:1"), (core.MixFiscal.Token, core.MixFiscal.BaseUrl));
    }

    [Fact]
    public async Task Conexao_xml_missing_or_without_server_is_refused()
    {
        var store = new FileCoreSettingsStore();
        // Saving a path to a file that does not exist succeeds.
        await store.SaveAsync(new CoreSettings { Gestores = new GestoresSettings { ConnectionXmlPath = Path.Combine(_root, "nao-existe.xml") } }, CancellationToken.None);
        // The missing file only shows up when GetAsync tries to read it.
        await Assert.ThrowsAsync<FileNotFoundException>(() => store.GetAsync(CancellationToken.None));

        // This row has a port and a database but no NOM_SVR, and the error message names that
        // attribute.
        var xml = WriteConexao("NUM_POR=\"5432\" NOM_DB=\"gestores\"");
        await store.SaveAsync(new CoreSettings { Gestores = new GestoresSettings { ConnectionXmlPath = xml } }, CancellationToken.None);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => store.GetAsync(CancellationToken.None));
        Assert.Contains("NOM_SVR", error.Message);
    }

    [Fact]
    public void Secret_protector_round_trips_and_refuses_a_foreign_value()
    {
        // The entropy takes part in protection: a value protected with entropy-a cannot be read
        // back with entropy-b.
        var entropy = Encoding.UTF8.GetBytes("entropy-a");
        var protectedValue = CoreSecretProtector.ProtectString("segredo", entropy);

        Assert.StartsWith("aesgcm:v1:", protectedValue);
        // Protecting a value that already carries the prefix returns it unchanged, so a second
        // protection does not wrap it again.
        Assert.Equal(protectedValue, CoreSecretProtector.ProtectString(protectedValue, entropy));
        Assert.Equal("segredo", CoreSecretProtector.UnprotectString(protectedValue, entropy));
        Assert.Throws<InvalidOperationException>(() => CoreSecretProtector.UnprotectString(protectedValue, Encoding.UTF8.GetBytes("entropy-b")));
        // A value with a different prefix is refused, not decoded.
        Assert.Throws<InvalidOperationException>(() => CoreSecretProtector.UnprotectString("dpapi:v1:AAAA", entropy));
    }

    [Fact]
    public async Task Certificate_store_saves_reports_and_removes_an_a1_certificate()
    {
        using var key = RSA.Create(2048);
        // The subject carries SERIALNUMBER, and the store reports that 14-digit value as the
        // certificate's document.
        var request = new CertificateRequest("CN=LOJA TESTE, SERIALNUMBER=12345678000195", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // The PFX is exported under a passphrase, and the store must get that same passphrase to
        // accept it.
        var pfx = certificate.Export(X509ContentType.Pfx, "senha-a1");
        var store = new SefazGtinCertificateStore();

        // A wrong passphrase is refused at save time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync("loja.pfx", pfx, "errada", CancellationToken.None));
        await store.SaveAsync("loja.pfx", pfx, "senha-a1", CancellationToken.None);

        var status = await store.GetStatusAsync(CancellationToken.None);
        Assert.True(status.Configured);
        Assert.Equal(("loja.pfx", "12345678000195"), (status.FileName, status.Document));
        // The store's JSON file must not hold the passphrase in plain text.
        Assert.DoesNotContain("senha-a1", await File.ReadAllTextAsync(Path.Combine(_root, "sefaz-gtin-certificate.json")));

        // Removal clears the certificate, and the status reports it as not configured.
        await store.RemoveAsync(CancellationToken.None);
        Assert.False((await store.GetStatusAsync(CancellationToken.None)).Configured);
    }
}
