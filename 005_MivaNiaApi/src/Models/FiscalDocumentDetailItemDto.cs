/*
 * Holds one line item of a fiscal document as an immutable value.
 */
namespace MivaNia.Api.Models
{
    /// <summary>
    /// Only ItemNumber is non-nullable; every other field may be null.
    /// </summary>
    public sealed record FiscalDocumentDetailItemDto(
        int ItemNumber,
        string? ProductCode,
        string? Ean,
        string? Description,
        string? Ncm,
        string? Cfop,
        string? Unit,
        decimal? Quantity,
        decimal? UnitValue,
        decimal? TotalValue,
        string? Cst,
        decimal? IcmsValue);
}
