/*
 * Immutable record pairing a supplier item's code, quantity and total with the linked product and
 * its fraction settings.
 */
using System.ComponentModel.DataAnnotations;

namespace MivaNia.Api.Models;

/// <summary>
/// Quantity, Total and Fraction carry no range checks, unlike the request records.
/// </summary>
public sealed record FiscalEntrySupplierFractionItemDto(
    [property: Required, MaxLength(20)] string ItemNumber,
    [property: Required, MaxLength(100)] string SupplierCode,
    [property: Required, MaxLength(250)] string Description,
    decimal Quantity,
    decimal Total,
    long ProductId,
    int ProductCode,
    [property: Required, MaxLength(250)] string ProductDescription,
    decimal Fraction,
    [property: Required, MaxLength(1)] string FractionType);
