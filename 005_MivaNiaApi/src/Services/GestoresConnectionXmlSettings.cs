/*
 * Supplies the Gestores connection settings the rest of the service uses. A scoped test fixture,
 * held per async flow, overrides everything. Otherwise host, port and database from a successful
 * TryRead replace those in the caller's settings. IsConfigured and Validate also require TryRead
 * to succeed and a non-blank user and password.
 */
using System.Xml.Linq;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

internal static partial class GestoresConnectionXmlSettings
{
    public const string DefaultPath = @"C:\Gestor\Gestores\conexao.xml";

    /// <summary>
    /// AsyncLocal keeps the override inside the current logical call flow and the flows it starts,
    /// so concurrent requests elsewhere keep the normal resolution.
    /// </summary>
    private static readonly AsyncLocal<GestoresConnectionSettingsDto?> IsolatedFixture = new();

    internal static IDisposable UseIsolatedFixture(GestoresConnectionSettingsDto settings)
    {
        // Only settings with exactly this host, database and user may be installed; anything else
        // throws before the current value is touched.
        if (settings.Host != "127.0.0.1" || settings.Database != "reliability_fixture" || settings.User != "reliability_fixture")
        {
            throw new InvalidOperationException("Somente o banco isolado de testes pode substituir a conexão neste contexto.");
        }

        // The prior value is captured so that disposing the scope restores it, which lets scopes
        // nest as long as they are disposed in reverse order.
        var previous = IsolatedFixture.Value;
        IsolatedFixture.Value = settings;
        return new FixtureScope(() => IsolatedFixture.Value = previous);
    }

    public static GestoresConnectionSettingsDto Resolve(GestoresConnectionSettingsDto settings)
    {
        // A fixture wins outright, and TryRead is not even called.
        var fixture = IsolatedFixture.Value;
        if (fixture is not null)
        {
            return fixture;
        }

        // If TryRead fails or gives null, the caller's settings come back unchanged.
        if (!TryRead(out var local, out _) || local is null)
        {
            return settings;
        }

        // Only the location fields are overlaid, and User and Password always come from the
        // caller.
        return settings with
        {
            Host = local.Host,
            Port = local.Port,
            Database = local.Database
        };
    }

    public static bool IsConfigured(GestoresConnectionSettingsDto settings)
    {
        return TryRead(out _, out _) &&
            !string.IsNullOrWhiteSpace(settings.User) &&
            !string.IsNullOrWhiteSpace(settings.Password);
    }

    public static string? Validate(GestoresConnectionSettingsDto settings)
    {
        // TryRead's error takes precedence over the missing-user and missing-password messages, so
        // only the first problem is reported.
        if (!TryRead(out _, out var validationError))
        {
            return validationError;
        }

        if (string.IsNullOrWhiteSpace(settings.User))
        {
            return "Informe o usuario do Gestores.";
        }

        if (string.IsNullOrWhiteSpace(settings.Password))
        {
            return "Informe a senha do Gestores.";
        }

        return null;
    }

    private static bool IsDefaultRow(XElement row)
    {
        var value = AttributeValue(row, "FLG_DEF");
        // Matches "TRUE", "1" or "S" in any case after trimming; a missing attribute reads as
        // empty and so counts as not default.
        return value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("S", StringComparison.OrdinalIgnoreCase);
    }

    private static string AttributeValue(XElement row, string name)
    {
        return row.Attribute(name)?.Value?.Trim() ?? string.Empty;
    }

    private sealed class FixtureScope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}

internal sealed record GestoresLocalConnection(string Host, int Port, string Database);
