/*
 * Holds the application's settings as immutable records grouped by area, and each property starts
 * from a default so a partly filled configuration still yields usable values. The Gestores
 * settings also turn themselves into a semicolon-separated database connection string after
 * checking the credentials.
 */
namespace Core.Domain.Settings;

public sealed record CoreSettings
{
    public MixFiscalSettings MixFiscal { get; init; } = new();
    public GestoresSettings Gestores { get; init; } = new();
    public OneSettings One { get; init; } = new();
    public RemoteEngineSettings RemoteEngine { get; init; } = new();
    public TaxSettings Tax { get; init; } = new();
    public ProductSettings Product { get; init; } = new();
}

public sealed record MixFiscalSettings
{
    public string BaseUrl { get; init; } = "https://integracao.mixfiscal.com.br";
    public string Token { get; init; } = string.Empty;
    public int TimeoutSeconds { get; init; } = 30;
}

public sealed record OneSettings
{
    public string BaseUrl { get; init; } = "https://one.softhouse.example";
    public string ProductCode { get; init; } = "CORE";
    public int TimeoutSeconds { get; init; } = 30;
}

public sealed record RemoteEngineSettings
{
    public string BaseUrl { get; init; } = "https://remoteengine.softhouse.example";
    public int TimeoutSeconds { get; init; } = 30;
}

public sealed record GestoresSettings
{
    public string ConnectionXmlPath { get; init; } = @"C:\Gestor\Gestores\Conexao.xml";
    public string Host { get; init; } = "localhost";
    public int Port { get; init; } = 5432;
    public string Database { get; init; } = "gestores";
    public string Username { get; init; } = "postgres";
    public string Password { get; init; } = string.Empty;
    public int Branch { get; init; } = 1;
    public int CadastroBranch { get; init; } = 1;

    /// <summary>
    /// Fails early with a user-facing message when the username or password is blank, so a missing
    /// credential shows up before any connection attempt. Host, database and port are not checked.
    /// The timeouts and pooling are fixed here rather than configurable.
    /// </summary>
    public string ToConnectionString()
    {
        if (string.IsNullOrWhiteSpace(Username))
            throw new InvalidOperationException("O usuario do banco Gestores nao esta configurado. Abra Configuracoes, informe o usuario do Gestores e salve.");

        if (string.IsNullOrWhiteSpace(Password))
            throw new InvalidOperationException("A senha do banco Gestores nao esta configurada. Abra Configuracoes, informe a senha do Gestores e salve. Se o conexao.xml tiver a senha, confira se o campo SENHA/PASSWORD esta preenchido.");

        return string.Join(';',
            $"Host={Escape(Host)}",
            $"Port={Port}",
            $"Database={Escape(Database)}",
            $"Username={Escape(Username)}",
            $"Password={Escape(Password)}",
            "Timeout=15",
            "Command Timeout=60",
            "Pooling=true");
    }

    /// <summary>
    /// Plain values pass through unchanged. A value containing a space, semicolon or quote is
    /// wrapped in single quotes, with inner single quotes doubled so they stay literal; for
    /// example, a b'c becomes 'a b''c'.
    /// </summary>
    private static string Escape(string value)
    {
        if (!value.Any(ch => ch is ' ' or ';' or '"' or '\''))
            return value;

        return "'" + value.Replace("'", "''") + "'";
    }
}

public sealed record TaxSettings
{
    /// <summary>
    /// Starts from the shared default rule list rather than an empty one, so rules apply without
    /// any configuration.
    /// </summary>
    public IReadOnlyList<IcmsCfopRule> IcmsCfopRules { get; init; } = DefaultIcmsCfopRules.All;
}

public sealed record ProductSettings
{
    public bool UseGs1Description { get; init; } = false;
}
