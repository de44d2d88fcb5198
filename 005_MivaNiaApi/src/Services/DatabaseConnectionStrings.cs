using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

/// <summary>
/// Every connection to Gestores and to the support database is built here: 5 s to connect, the
/// given seconds per command (60 for Gestores) and pooling off, so each open makes a new physical
/// connection that closes on dispose.
/// </summary>
public static class DatabaseConnectionStrings
{
    public static string Gestores(GestoresConnectionSettingsDto settings) => Support(settings, "", 60);

    /// <summary>A blank database name falls back to the Gestores database from the settings.</summary>
    public static string Support(GestoresConnectionSettingsDto settings, string database, int commandTimeoutSec)
    {
        settings = GestoresConnectionXmlSettings.Resolve(settings);
        return new NpgsqlConnectionStringBuilder
        {
            Host = settings.Host.Trim(),
            Port = settings.Port,
            Database = string.IsNullOrWhiteSpace(database) ? settings.Database.Trim() : database.Trim(),
            Username = settings.User.Trim(),
            Password = settings.Password,
            Timeout = 5,
            CommandTimeout = commandTimeoutSec,
            Pooling = false
        }.ConnectionString;
    }
}
