/*
 * Records for the direct PostgreSQL link to the Gestores source: connection settings whose printed
 * form hides the password, and a status snapshot of configuration, connectivity, support database
 * and branches.
 */
namespace MivaNia.Api.Models;

/// <summary>
/// DTOs para integração direta com banco de dados PostgreSQL do Gestores (origem).
/// </summary>
public sealed record GestoresConnectionSettingsDto(
    string Host,
    int Port,
    string Database,
    string User,
    string Password)
{
    /// <summary>
    /// The record's compiler-made ToString calls this method, so declaring it replaces the default
    /// member list and logs show "Password = ***" instead of the real value; returning true tells
    /// ToString that members were written.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Host = ");
        builder.Append(Host);
        builder.Append(", Port = ");
        builder.Append(Port);
        builder.Append(", Database = ");
        builder.Append(Database);
        builder.Append(", User = ");
        builder.Append(User);
        builder.Append(", Password = ***");
        return true;
    }
}

public sealed record GestoresBootstrapStatusDto(
    bool IsConfigured,
    bool GestoresConnected,
    bool SupportDatabaseReady,
    string? SupportDatabaseName,
    string Message,
    DateTimeOffset? LastCheckedAt,
    IReadOnlyList<BranchMonitorDto> Branches);
