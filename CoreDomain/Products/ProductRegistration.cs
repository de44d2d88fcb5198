/*
 * Holds the request, option and result records for product search and lookup, barcode checks,
 * Gestores registration, and the fiscal review of one import batch row. ProductFiscalReviewService
 * fills ProductFiscalReviewLookupContext from a review request and the stored batch. Its
 * LookupRequest has the ProductLookupRequest type that ProductRegistrationService passes to the
 * MixFiscal client.
 */
using System.Text.Json;

namespace Core.Domain.Products;

public sealed record ProductLookupOption(string Barcode, string Description);

/// <summary>
/// ProductRegistrationService reads only Barcode and Branch from this request, and Branch 0 keeps
/// the configured branch. CnpjEmpresa is not used in that check.
/// </summary>
public sealed record BarcodeAvailabilityRequest(string Barcode, string? CnpjEmpresa = null, int Branch = 0);

public sealed record ProductBranch
{
    public int Code { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Nullable. The user scope check compares digits only, so a branch with a null Cnpj never
    /// matches an authorized CNPJ.
    /// </summary>
    public string? Cnpj { get; init; }
}

/// <summary>A brand of the Gestores catalog (est_marca), as ProductGroup holds a group.</summary>
public sealed record ProductBrand(long Id, int Code, string Description);

public sealed record ProductRegistrationOptions
{
    public ProductCandidate Product { get; init; } = new();
    /// <summary>
    /// Branch values above 0 override the configured branch. CadastroBranch and the audit fields
    /// pass to the repository unchanged.
    /// </summary>
    public int Branch { get; init; }
    public int CadastroBranch { get; init; }
    public string AuditUser { get; init; } = string.Empty;
    public int? AuditGestoresUserId { get; init; }
    public int? AuditGestoresPersonId { get; init; }
}

/// <summary>
/// Messages and Warnings are separate lists, so a registration can succeed and still report
/// warnings.
/// </summary>
public sealed record ProductRegistrationResult(
    bool Success,
    long? ProductId,
    string Status,
    IReadOnlyList<string> Messages,
    IReadOnlyList<string> Warnings);

/// <summary>A lookup for one row of an import batch; Query, CnpjEmpresa and Branch default to the row and the batch.</summary>
public sealed record ProductFiscalReviewLookupRequest
{
    public int RowNumber { get; init; }
    public string? Query { get; init; }
    public string UfSaida { get; init; } = string.Empty;
    /// <summary>
    /// Saida defaults to "SNC" when omitted. UfSaida has no default and is passed on as given.
    /// </summary>
    public string Saida { get; init; } = "SNC";
    public string? CnpjEmpresa { get; init; }
    public int? Branch { get; init; }
}

public sealed record ProductFiscalReviewLookupContext
{
    public string BatchId { get; init; } = string.Empty;
    public int RowNumber { get; init; }
    public string Query { get; init; } = string.Empty;
    public JsonElement ImportedProduct { get; init; }
    /// <summary>
    /// The null! only silences the nullable warning. BuildLookupAsync always sets this, but a
    /// context built any other way without it holds null.
    /// </summary>
    public ProductLookupRequest LookupRequest { get; init; } = null!;
}

public sealed record ProductFiscalReviewLookupResult
{
    public string BatchId { get; init; } = string.Empty;
    public int RowNumber { get; init; }
    public string Query { get; init; } = string.Empty;
    public JsonElement ImportedProduct { get; init; }
    public ProductCandidate? LookupResult { get; init; }
    /// <summary>
    /// Found is set independently of LookupResult, so it is not derived from LookupResult being
    /// non-null.
    /// </summary>
    public bool Found { get; init; }
    public string Message { get; init; } = string.Empty;
}
