/*
 * Holds the outcome of reading active branches from the Gestores database and renders it as
 * diagnostic text. Each factory fixes the connection flag and error so BuildDiagnosticText picks
 * the matching branch.
 */
namespace TorveRa;

internal sealed record CompanyReadResult(
    IReadOnlyList<CompanyStatusInfo> Companies,
    bool HasGestoresConnection,
    string ConnectionSummary,
    string? ErrorMessage)
{
    public int ActiveCompaniesRead => Companies.Count;

    public static CompanyReadResult Success(
        IReadOnlyList<CompanyStatusInfo> companies,
        string connectionSummary)
    {
        return new CompanyReadResult(companies, true, connectionSummary, null);
    }

    public static CompanyReadResult NotConfigured(string connectionSummary)
    {
        return new CompanyReadResult(Array.Empty<CompanyStatusInfo>(), false, connectionSummary, "Conexao local do Gestores incompleta.");
    }

    public static CompanyReadResult Failure(string connectionSummary, Exception exception)
    {
        // The connection flag stays true so the diagnostic reaches the error branch; the message
        // becomes type name plus text, such as "TimeoutException: ...".
        return new CompanyReadResult(
            Array.Empty<CompanyStatusInfo>(),
            true,
            connectionSummary,
            $"{exception.GetType().Name}: {exception.Message}");
    }

    public string BuildDiagnosticText()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Leitura do Gestores:");
        builder.AppendLine(ConnectionSummary);

        // This is checked before the error, so the NotConfigured error message is never printed.
        if (!HasGestoresConnection)
        {
            builder.AppendLine("Problema: conexao local incompleta para abrir o banco Gestores.");
            return builder.ToString().TrimEnd();
        }

        if (!string.IsNullOrWhiteSpace(ErrorMessage))
        {
            builder.AppendLine($"Problema: {ErrorMessage}");
            return builder.ToString().TrimEnd();
        }

        // Only the success case reaches here; the count is the list size, and the query line is
        // fixed text.
        builder.AppendLine($"Filiais ativas lidas: {ActiveCompaniesRead}");
        builder.AppendLine("Consulta usada: cad_filiais onde sit e diferente de I, CNPJ preenchido e CNPJ com 14 digitos.");
        return builder.ToString().TrimEnd();
    }
}
