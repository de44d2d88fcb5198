/*
 * Immutable record describing a supplier item still awaiting a product link, with validation
 * limits on its text, quantity and unit value.
 */
using System.ComponentModel.DataAnnotations;

namespace MivaNia.Api.Models;

/// <summary>
/// Quantity and UnitValue must not be negative, and Issue carries no limit.
/// </summary>
public sealed record FiscalEntryPendingProductLinkDto(
    [property: Required, MaxLength(20)] string ItemNumber,
    [property: Required, MaxLength(100)] string SupplierCode,
    [property: MaxLength(20)] string? Barcode,
    [property: MaxLength(250)] string Description,
    [property: Range(typeof(decimal), "0.000", "999999999.000")] decimal Quantity,
    [property: Range(typeof(decimal), "0", "999999999999.99")] decimal UnitValue,
    string? Issue);
