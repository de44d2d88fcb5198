/*
 * Builds a local diagnostic from four sources: the saved activation JSON, the Gestores PostgreSQL
 * connection with its active branches, the MixFiscal token count, and the Windows services. It
 * then folds these into summary statuses. Connection settings come from a JSON file beside
 * MonitorStore's files, falling back to the XML connection file. Every save goes through
 * WriteJson's temp-file-then-move step. ReadGestoresAsync turns the settings and database failures
 * it lists into statuses, while the save methods throw GestoresConnectionRequiredException for an
 * incomplete connection. Activation posts the token to One and stores the reply as the activation
 * file that ReadAsync later reads.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Win32;
using Npgsql;

namespace TorveRa;

/// <summary>Local diagnostics of the tray: Gestores connection and companies, One activation, MixFiscal token, services.</summary>
internal static class DiagnosticsReader
{
    // Settings that point the machine's paths and hosts at this machine: TORVERA_GESTORES_XML (the Gestores
    // connection file) and TORVERA_ONE_URL (Garrobex One); TorveRa's own files live beside MonitorStore's.
    private static string ConnectionXmlPath => Setting("TORVERA_GESTORES_XML") ?? @"C:\Gestor\Gestores\conexao.xml";
    /// <summary>
    /// The saved JSON holds the password as entered. GetGestoresConnectionSettings blanks it before
    /// handing settings out.
    /// </summary>
    private static string ConnectionFile => Path.Combine(MonitorStore.Root, "gestores-connection.json");
    private static string ActivationFile => Path.Combine(MonitorStore.Root, "engine-activation.json");
    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively; indentation
    /// keeps the saved files readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// One shared client; its 30-second timeout bounds the activation post.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<DiagnosticSnapshot> ReadAsync()
    {
        var activation = ReadJson<EngineActivationState>(ActivationFile);
        // This set holds the digits of each authorized CNPJ, so "11.222.333/0001-81" becomes
        // "11222333000181" and matches the digits-only CNPJs the branch query returns. The set is
        // empty when there is no activation, activation is off, or the list is null.
        var oneCnpjs = new HashSet<string>((activation is { IsActivated: true } ? activation.TenantCnpjs : null)?.Select(OnlyDigits) ?? []);
        var (read, mixFiscal) = await ReadGestoresAsync(oneCnpjs);
        // Each One CNPJ with no Gestores branch is appended with branch code "-" and the "not
        // found" name, so it still appears in the company list.
        var companies = read.Companies
            .Concat(oneCnpjs.Where(cnpj => read.Companies.All(company => company.Cnpj != cnpj))
                .Select(cnpj => new CompanyStatusInfo("-", "Nao encontrada no Gestores", cnpj, false, true)))
            .ToList();
        // Service and registry calls block, so they run on a thread-pool thread.
        var services = await Task.Run(ReadServices);
        // A company diverges when its two flags differ. For example, 3 active branches with 2
        // authorized, plus 1 CNPJ only in One, give 2 divergences.
        var divergences = companies.Count(company => company.IsActiveInGestores != company.IsAuthorizedInOne);
        // The checks run in order (no connection, read error, divergences, then OK), and the first
        // match wins. A read error therefore hides any divergence count.
        var companySummary = !read.HasGestoresConnection ? new SummaryStatus("Nao configurado", read.ErrorMessage!, false)
            : read.ErrorMessage is { } error ? new SummaryStatus("Falha na leitura", error, false)
            : divergences > 0 ? new SummaryStatus("Divergencias", $"{divergences} empresa(s) divergente(s) entre Gestores e One.", false)
            : new SummaryStatus("OK", $"{read.ActiveCompaniesRead} filial(is) ativa(s) e autorizada(s).", true);
        // When an activation file exists but is not activated, Configured receives true as its
        // first argument.
        var oneToken = activation is { IsActivated: true }
            ? new TokenStatus("Ativado", $"Loja {activation.StoreId} - {oneCnpjs.Count} CNPJ(s) autorizado(s).", true, true)
            : TokenStatus.Configured(activation is not null, "Nao ativado", "Salve o token de ativacao gerado no Garrobex One.");
        var message = divergences > 0 ? "Ha divergencias entre Gestores e One: clique no card Empresas para ver o motivo." : "Diagnostico local concluido.";
        return new DiagnosticSnapshot(DateTime.Now, oneToken, mixFiscal, companySummary, ServiceSummary(services), companies, services, read, message);
    }

    /// <summary>
    /// Only services are read here. Tokens, company summary and company list stay blank, so no
    /// database or file is touched.
    /// </summary>
    public static async Task<DiagnosticSnapshot> ReadQuickAsync()
    {
        var services = await Task.Run(ReadServices);
        var none = TokenStatus.Configured(false, string.Empty, string.Empty);
        var empty = new SummaryStatus(string.Empty, string.Empty, false);
        return new DiagnosticSnapshot(DateTime.Now, none, none, empty, ServiceSummary(services), [], services, CompanyReadResult.NotConfigured(string.Empty), string.Empty);
    }

    /// <summary>
    /// The password never leaves through this call: it comes back blank, and HasPassword tells
    /// whether one is stored.
    /// </summary>
    public static GestoresConnectionSettings GetGestoresConnectionSettings()
    {
        var current = ReadConnection();
        return current with { Password = string.Empty, HasPassword = !string.IsNullOrEmpty(current.Password) };
    }

    public static Task SaveGestoresConnectionAsync(GestoresConnectionSettings settings)
    {
        // A caller that got a blank password from GetGestoresConnectionSettings sets
        // KeepExistingPassword, and the stored password is put back here.
        if (settings.KeepExistingPassword) settings = settings with { Password = ReadConnection().Password };
        // Both flags are cleared so the file holds only the connection itself.
        WriteJson(ConnectionFile, settings with { HasPassword = false, KeepExistingPassword = false });
        return Task.CompletedTask;
    }

    /// <summary>For <c>--save-gestores-config &lt;file&gt;</c>: a conexao.xml-style file; 0 when saved, 1 when not.</summary>
    public static async Task<int> SaveGestoresConnectionFromFileAsync(string path)
    {
        try
        {
            // A missing file raises FileNotFoundException, an IOException, which the filter below
            // turns into exit code 1.
            var settings = ReadConnectionXml(path);
            var current = ReadConnection();
            // A blank user or password in the file keeps the value from the current connection.
            settings = settings with
            {
                Username = settings.Username.Length > 0 ? settings.Username : current.Username,
                Password = settings.Password.Length > 0 ? settings.Password : current.Password
            };
            // A file without NOM_USU takes the saved connection's user; with none saved it is incomplete.
            if (settings.Username.Length == 0) throw new InvalidOperationException("Arquivo de conexao do Gestores sem NOM_USU: " + path + ".");
            await SaveGestoresConnectionAsync(settings);
            Console.WriteLine($"Conexao do Gestores salva: {Summary(settings)}.");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Xml.XmlException or JsonException)
        {
            Console.Error.WriteLine($"Nao foi possivel salvar a conexao do Gestores: {ex.Message}");
            return 1;
        }
    }

    public static async Task SaveOneActivationTokenAsync(string token)
    {
        // A complete Gestores connection must exist before One activation is attempted.
        if (!IsComplete(ReadConnection())) throw new GestoresConnectionRequiredException("Configure a conexao local do Gestores antes de ativar o token One.");
        var oneUrl = Setting("TORVERA_ONE_URL") ?? throw new InvalidOperationException("URL do Garrobex One nao configurada (TORVERA_ONE_URL).");
        // Reusing the machine id of an earlier activation keeps it stable across reactivations.
        // The machine name is used only the first time.
        var machineId = ReadJson<EngineActivationState>(ActivationFile)?.MachineId ?? Environment.MachineName;
        var request = new StringContent(JsonSerializer.Serialize(new { token, machineId }, Json), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(new Uri(new Uri(oneUrl.TrimEnd('/') + "/"), "api/engine/activate"), request);
        // The body is parsed whatever the HTTP status. A body that is not JSON throws
        // JsonException to the caller.
        var answer = JsonSerializer.Deserialize<ActivationResponse>(await response.Content.ReadAsStringAsync(), Json);
        // The error comes from the reply's Error when present; otherwise it is built from the HTTP
        // status code.
        if (answer is not { Success: true, Data: { } data })
            throw new InvalidOperationException(answer?.Error ?? $"O One recusou a ativacao (HTTP {(int)response.StatusCode}).");
        WriteJson(ActivationFile, new EngineActivationState(true, data.StoreId, data.TenantCnpj, data.TenantCnpjs, data.EngineToken, DateTimeOffset.UtcNow, data.Sync, data.RemoteEngine, machineId));
    }

    /// <summary>Saves the token in the Gestores column MivaNia reads it from: tab_configuracao.token_mix_fiscal of the active branches.</summary>
    public static async Task SaveMixFiscalTokenAsync(string token)
    {
        var settings = ReadConnection();
        if (!IsComplete(settings)) throw new GestoresConnectionRequiredException("Configure a conexao local do Gestores antes de salvar o token MixFiscal.");
        try
        {
            using var connection = await OpenAsync(settings);
            // An empty One set is enough here because only branch codes are used. BranchCode came
            // from GetInt32, so it parses back to the same number.
            var codes = (await ReadCompaniesAsync(connection, [])).Select(company => int.Parse(company.BranchCode)).ToArray();
            // One statement writes the token to every active branch. Branches with no
            // tab_configuracao row are left as they are.
            using var command = new NpgsqlCommand("update tab_configuracao set token_mix_fiscal = @token where cod_filial = any(@codes)", connection);
            command.Parameters.AddWithValue("token", token);
            command.Parameters.AddWithValue("codes", codes);
            // Zero updated rows means no active branch has a configuration row, which is reported
            // as an error.
            if (await command.ExecuteNonQueryAsync() == 0)
                throw new InvalidOperationException("Nenhuma filial ativa do Gestores tem linha em tab_configuracao.");
        }
        catch (NpgsqlException ex)
        {
            // Npgsql errors leave as InvalidOperationException, with the same message and the
            // original as inner exception.
            throw new InvalidOperationException(ex.Message, ex);
        }
    }

    private static async Task<(CompanyReadResult Read, TokenStatus MixFiscal)> ReadGestoresAsync(HashSet<string> oneCnpjs)
    {
        GestoresConnectionSettings settings;
        // The XML fallback inside ReadConnection can throw for a missing or malformed file; that
        // becomes a failure status instead.
        try { settings = ReadConnection(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonException or System.Xml.XmlException)
        {
            return (CompanyReadResult.Failure(ConnectionXmlPath, ex), Unverified("Conexao do Gestores ilegivel."));
        }
        var summary = Summary(settings);
        // Incomplete settings never open a connection.
        if (!IsComplete(settings)) return (CompanyReadResult.NotConfigured(summary), Unverified("Configure a conexao local do Gestores."));
        try
        {
            using var connection = await OpenAsync(settings);
            var companies = await ReadCompaniesAsync(connection, oneCnpjs);
            // A token of only spaces counts as absent, because trim and nullif reduce it to null.
            using var command = new NpgsqlCommand("select count(*) from tab_configuracao where cod_filial = any(@codes) and nullif(trim(token_mix_fiscal), '') is not null", connection);
            command.Parameters.AddWithValue("codes", companies.Select(company => int.Parse(company.BranchCode)).ToArray());
            var withToken = Convert.ToInt32(await command.ExecuteScalarAsync());
            // With 2 of 3 branches holding a token, the status is "Configurado" and the last flag
            // is false. With 3 of 3 the flag is true.
            var mixFiscal = withToken > 0
                ? new TokenStatus("Configurado", $"Token salvo no Gestores em {withToken} de {companies.Count} filial(is) ativa(s).", true, withToken == companies.Count)
                : TokenStatus.Configured(false, "Nao configurado", "Nenhuma filial ativa tem token MixFiscal no Gestores.");
            return (CompanyReadResult.Success(companies, summary), mixFiscal);
        }
        catch (Exception ex) when (ex is NpgsqlException or System.TimeoutException or InvalidOperationException or System.Net.Sockets.SocketException)
        {
            return (CompanyReadResult.Failure(summary, ex), Unverified("Gestores indisponivel."));
        }

        static TokenStatus Unverified(string message) => new("Nao verificado", message, false, false);
    }

    /// <summary>Active branches: cad_filiais where sit is not I, CNPJ present with 14 digits (CompanyReadResult's text).</summary>
    private static async Task<IReadOnlyList<CompanyStatusInfo>> ReadCompaniesAsync(NpgsqlConnection connection, HashSet<string> oneCnpjs)
    {
        // The status is read through to_jsonb, so a missing sit column yields null and the branch
        // counts as active ('A'). Punctuation is stripped from the CNPJ before its 14-digit check.
        using var command = new NpgsqlCommand("""
select cod_filial,
    coalesce(nullif(trim(fantasia), ''), nullif(trim(razao_social), ''), 'Filial ' || cod_filial::text) as nome,
    regexp_replace(coalesce(cnpj, ''), '[^0-9]', '', 'g') as cnpj
from cad_filiais f
where coalesce(upper(nullif(trim(to_jsonb(f)->>'sit'), '')), 'A') <> 'I'
  and length(regexp_replace(coalesce(cnpj, ''), '[^0-9]', '', 'g')) = 14
order by cod_filial;
""", connection);
        var companies = new List<CompanyStatusInfo>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var cnpj = reader.GetString(2);
            // The CNPJ is already digits only, so it can be compared directly with the One set.
            companies.Add(new CompanyStatusInfo(reader.GetInt32(0).ToString(), reader.GetString(1), cnpj, true, oneCnpjs.Contains(cnpj)));
        }
        return companies;
    }

    /// <summary>
    /// Timeout = 5 limits the wait to connect to five seconds.
    /// </summary>
    private static async Task<NpgsqlConnection> OpenAsync(GestoresConnectionSettings settings)
    {
        var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
        {
            Host = settings.Host, Port = settings.Port, Database = settings.Database,
            Username = settings.Username, Password = settings.Password, Timeout = 5
        }.ConnectionString);
        // On a failed open the connection is disposed before rethrowing. On success the caller
        // owns and disposes it.
        try { await connection.OpenAsync(); return connection; }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>The connection saved by the tray; until one is saved, the Gestores connection file.</summary>
    private static GestoresConnectionSettings ReadConnection() =>
        ReadJson<GestoresConnectionSettings>(ConnectionFile)
        ?? (File.Exists(ConnectionXmlPath) ? ReadConnectionXml(ConnectionXmlPath) : new GestoresConnectionSettings(string.Empty, 5432, string.Empty, string.Empty, string.Empty));

    /// <summary>conexao.xml: the default ROW (FLG_DEF), else the first, with the attribute names Core reads.</summary>
    private static GestoresConnectionSettings ReadConnectionXml(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Arquivo de conexao do Gestores nao encontrado: " + path + ".", path);
        var rows = XDocument.Load(path).Descendants("ROW").ToList();
        // A row is the default when FLG_DEF reads TRUE, 1 or S in any case. Otherwise the first
        // ROW is used, and a file with no ROW throws.
        var row = rows.FirstOrDefault(r => Attr(r, "FLG_DEF").ToUpperInvariant() is "TRUE" or "1" or "S") ?? rows.FirstOrDefault()
            ?? throw new InvalidOperationException("Arquivo de conexao do Gestores sem elemento ROW: " + path + ".");
        var host = Attr(row, "NOM_SVR", "HOST", "SERVER", "SERVIDOR");
        var database = Attr(row, "NOM_DB", "DATABASE", "BANCO", "DB");
        if (host.Length == 0) throw new InvalidOperationException("Arquivo de conexao do Gestores sem NOM_SVR: " + path + ".");
        if (!int.TryParse(Attr(row, "NUM_POR", "PORT", "PORTA"), out var port)) throw new InvalidOperationException("Arquivo de conexao do Gestores sem NUM_POR valido: " + path + ".");
        if (database.Length == 0) throw new InvalidOperationException("Arquivo de conexao do Gestores sem NOM_DB: " + path + ".");
        // Only host, port and database are required here. User and password may come back empty
        // and are checked by the callers.
        return new GestoresConnectionSettings(host, port, database,
            Attr(row, "NOM_USU", "NOM_USR", "USUARIO", "USERNAME", "USER", "USR", "LOGIN", "NOM_USUARIO"),
            Attr(row, "SENHA", "PASSWORD", "PASS", "PWD", "NOM_SEN", "DES_SEN", "SENHA_BD", "DB_PASSWORD"));

        // Returns the trimmed value of the first listed name that has a non-blank attribute,
        // matching names regardless of case. For HOST="" and SERVER="db", the result is "db".
        static string Attr(XElement element, params string[] names) => names
            .Select(name => element.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value.Trim())
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// One status is produced for each service that ServiceMonitor.List returns.
    /// </summary>
    private static IReadOnlyList<ServiceStatusInfo> ReadServices() =>
        ServiceMonitor.List().Select(service => ReadService(service.ServiceName, service.DisplayName)).ToList();

    private static ServiceStatusInfo ReadService(string name, string displayName)
    {
        try
        {
            // ServiceController.Status throws InvalidOperationException for a service that does
            // not exist, which becomes "Nao instalado" below.
            using var service = new ServiceController(name);
            var status = service.Status.ToString();
            var image = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name)?.GetValue("ImagePath") as string ?? string.Empty;
            // A quoted ImagePath yields the text between the first quotes; an unquoted one yields
            // the text up to the first space. For example, C:\svc\x.exe -run gives C:\svc\x.exe.
            var path = Environment.ExpandEnvironmentVariables(image.StartsWith("\"") ? image.Split('"')[1] : image.Split(' ')[0]);
            // The version is "-" when the executable is not found on disk.
            var version = File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion ?? "-" : "-";
            return new ServiceStatusInfo(name, displayName, true, status, version, path);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotImplementedException)
        {
            return new ServiceStatusInfo(name, displayName, false, "Nao instalado", "-", "-");
        }
    }

    /// <summary>
    /// With 3 installed and 2 running the result is "Parado" with "1 de 3". With 0 installed it is
    /// "Nenhum instalado", whatever is running.
    /// </summary>
    private static SummaryStatus ServiceSummary(IReadOnlyList<ServiceStatusInfo> services)
    {
        var installed = services.Count(service => service.Installed);
        var running = services.Count(service => service.IsRunning);
        return installed == 0 ? new SummaryStatus("Nenhum instalado", "Nenhum servico Garrobex instalado nesta maquina.", false)
            : running == installed ? new SummaryStatus("OK", $"{running}/{installed} servicos rodando.", true)
            : new SummaryStatus("Parado", $"{installed - running} de {installed} servico(s) parado(s).", false);
    }

    /// <summary>
    /// All five parts, including the password, must be present.
    /// </summary>
    private static bool IsComplete(GestoresConnectionSettings s) =>
        s.Host.Length > 0 && s.Port > 0 && s.Database.Length > 0 && s.Username.Length > 0 && s.Password.Length > 0;

    private static string Summary(GestoresConnectionSettings s) =>
        $"Servidor {s.Host}:{s.Port}, banco {s.Database}, usuario {s.Username}, senha {(s.Password.Length > 0 ? "configurada" : "ausente")}";

    private static string OnlyDigits(string value) => new(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// An environment variable set to an empty string counts as unset.
    /// </summary>
    private static string? Setting(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

    /// <summary>
    /// A missing file or invalid JSON gives null. Other I/O errors reach the caller.
    /// </summary>
    private static T? ReadJson<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The file is written to path.tmp and then moved over path. Because serialization runs before
    /// the write, a failed serialization or write leaves the existing file in place.
    /// </summary>
    private static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Json));
        File.Move(path + ".tmp", path, true);
    }
}
