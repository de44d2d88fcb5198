/*
 * Defines the input and output records for a product lookup. The request holds the query, the
 * outgoing state code, an output mode defaulting to "SNC", an optional company CNPJ and a branch
 * defaulting to zero. Each candidate holds descriptive, fiscal, pricing, stock and image data for
 * one product.
 */
namespace Core.Domain.Products;

public sealed record ProductLookupRequest(
    string Query,
    string UfSaida,
    string Saida = "SNC",
    string? CnpjEmpresa = null,
    int Branch = 0);

/// <summary>
/// Every string starts out non-null, and every nested tax and Gestores object is created by
/// default. Readers can therefore reach any member of a partly filled candidate without null
/// checks.
/// </summary>
public sealed record ProductCandidate
{
    public string Barcode { get; init; } = string.Empty;
    public string Query { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Ncm { get; init; } = string.Empty;
    public string NcmEx { get; init; } = string.Empty;
    public string Cest { get; init; } = string.Empty;
    public string Cbenef { get; init; } = string.Empty;
    public string Setor { get; init; } = string.Empty;
    public string Categoria { get; init; } = string.Empty;
    public string Unit { get; init; } = "UN";
    public string Brand { get; init; } = string.Empty;
    public decimal Price { get; init; }
    public decimal PurchasePrice { get; init; }
    public decimal CostPrice { get; init; }
    public decimal StockQuantity { get; init; }
    public string StockLocation { get; init; } = string.Empty;
    public string LegalBasis { get; init; } = string.Empty;
    public string Source { get; init; } = "MixFiscal consulta";
    public string ImageUrl { get; init; } = string.Empty;
    /// <summary>
    /// An uploaded image is held as base64 text, and its MIME type is kept in the property that
    /// follows.
    /// </summary>
    public string UploadedImageBase64 { get; init; } = string.Empty;
    public string UploadedImageMimeType { get; init; } = string.Empty;
    public IcmsTaxInfo Icms { get; init; } = new();
    public PisCofinsTaxInfo PisCofins { get; init; } = new();
    public IbsCbsTaxInfo IbsCbs { get; init; } = new();
    public ProductGestoresInfo Gestores { get; init; } = new();
}
