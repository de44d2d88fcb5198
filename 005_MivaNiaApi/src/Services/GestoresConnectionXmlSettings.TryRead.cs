/*
 * Reads the Gestores host, port and database from the XML file at FilePath. Expected failures
 * become false plus a message instead of an exception.
 */
using System.Globalization;
using System.Xml.Linq;

namespace MivaNia.Api.Services;

internal static partial class GestoresConnectionXmlSettings
{
    /// <summary>
    /// Path of conexao.xml; set at start from the setting Gestores:ConnectionXmlPath.
    /// </summary>
    public static string FilePath { get; set; } = DefaultPath;

    /// <summary>
    /// Reads host, port and database from the default ROW (FLG_DEF), or the first ROW when none is
    /// marked default.
    /// </summary>
    public static bool TryRead(out GestoresLocalConnection? connection, out string? error)
    {
        // Both outputs are set up front, so every return leaves them defined. On success, error
        // stays null.
        connection = null;
        error = null;
        try
        {
            var rows = XDocument.Load(FilePath).Descendants("ROW").ToArray();
            var row = rows.FirstOrDefault(IsDefaultRow) ?? rows.FirstOrDefault();
            if (row is null)
            {
                error = $"Arquivo de conexao do Gestores sem ROW: {FilePath}.";
                return false;
            }

            var host = AttributeValue(row, "NOM_SVR");
            var database = AttributeValue(row, "NOM_DB");
            // NumberStyles.None accepts digits only, so an empty NUM_POR, a sign or a thousands
            // separator fails the parse. Each of these gives the same message as a missing host or
            // database.
            if (host.Length == 0 || database.Length == 0 ||
                !int.TryParse(AttributeValue(row, "NUM_POR"), NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            {
                error = $"Arquivo de conexao do Gestores sem NOM_SVR, NUM_POR ou NOM_DB validos: {FilePath}.";
                return false;
            }

            connection = new GestoresLocalConnection(host, port, database);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            error = $"Nao foi possivel ler o arquivo de conexao do Gestores: {FilePath}. {ex.Message}";
            return false;
        }
    }
}
