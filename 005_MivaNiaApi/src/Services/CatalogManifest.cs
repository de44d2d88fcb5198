using System.Security.Cryptography;
using System.Text;

namespace MivaNia.Api.Services;

/// <summary>Identity of the 0200 catalog: barcodes compared by digits, and one hash over every product identity.</summary>
public static class CatalogManifest
{
    /// <summary>Only digits are kept, so " 789-1234 " gives "7891234"; null gives "".</summary>
    public static string NormalizeBarcode(string? value) =>
        value is null ? "" : new string(value.Where(char.IsAsciiDigit).ToArray());

    /// <summary>SHA-256 (hex) over "code\tbarcode\n" lines in ordinal code order, so it is independent of insertion order.</summary>
    public static string ComputeHash(IReadOnlyDictionary<string, string> identities)
    {
        var text = new StringBuilder();
        foreach (var (code, barcode) in identities.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            text.Append(code).Append('\t').Append(barcode).Append('\n');
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
