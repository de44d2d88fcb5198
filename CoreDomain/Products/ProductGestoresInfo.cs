/*
 * An immutable record that groups a product's identifiers, classification text, per-tax exclusion
 * flags, descriptions and key-value details, a status message and an optional Base64 image. Every
 * string and dictionary property starts non-null, so readers need no null checks on them.
 */
using System.Collections.Generic;

namespace Core.Domain.Products;

public sealed record ProductGestoresInfo
{
    public bool Exists { get; init; }
    /// <summary>
    /// ProductId and ProductCode are nullable, so a record can carry no identifier; Exists is a
    /// separate flag and is never derived from them.
    /// </summary>
    public long? ProductId { get; init; }
    public int? ProductCode { get; init; }
    public bool Inactive { get; init; }

    public string Barcode { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Ncm { get; init; } = string.Empty;
    public string Cest { get; init; } = string.Empty;
    public string Setor { get; init; } = string.Empty;
    public string Categoria { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public string Brand { get; init; } = string.Empty;

    public bool IcmsExcluded { get; init; }
    public bool PisCofinsExcluded { get; init; }
    public bool IbsCbsExcluded { get; init; }
    public string IcmsDescription { get; init; } = string.Empty;
    public string PisCofinsDescription { get; init; } = string.Empty;
    public string IbsCbsDescription { get; init; } = string.Empty;

    /// <summary>
    /// Each tax group pairs an Excluded flag, a description and this string-keyed map; all three
    /// maps default to empty.
    /// </summary>
    public IReadOnlyDictionary<string, string> Icms { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> PisCofins { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> IbsCbs { get; init; } = new Dictionary<string, string>();

    public string Status { get; init; } = "Nao consultado no Gestores.";
    public string ImageBase64 { get; init; } = string.Empty;
    /// <summary>
    /// The MIME type stays image/jpeg even when ImageBase64 is empty.
    /// </summary>
    public string ImageMimeType { get; init; } = "image/jpeg";
}
