using System.Globalization;
using System.Text.Json;

namespace MivaNia.Api.Services;

/// <summary>Reads of MixFiscal document JSON; a missing property, null or blank text gives the default.</summary>
public static class JsonElementExtensions
{
    /// <summary>A non-object element, or a missing property, gives default(JsonElement) (ValueKind Undefined).</summary>
    public static JsonElement GetPropertyOrDefault(this JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    /// <summary>Non-string values keep their raw JSON text, so the number 12.50 becomes "12.50"; text is trimmed.</summary>
    public static string? GetStringOrDefault(this JsonElement element, string name, string? defaultValue = null)
    {
        var value = element.GetPropertyOrDefault(name);
        var text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            _ => value.GetRawText()
        };
        return string.IsNullOrWhiteSpace(text) ? defaultValue : text.Trim();
    }

    /// <summary>A comma reads as the decimal separator, so "12,5" gives 12.5; unparseable text gives null.</summary>
    public static decimal? GetDecimalOrNull(this JsonElement element, string name) =>
        decimal.TryParse(element.GetStringOrDefault(name)?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>Only whole numbers parse; "12.0" gives null.</summary>
    public static int? GetIntOrNull(this JsonElement element, string name) =>
        int.TryParse(element.GetStringOrDefault(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
}
