/*
 * Immutable record holding one product's id, code, description, optional barcode, cost price and
 * sale price.
 */
using System.ComponentModel.DataAnnotations;

namespace MivaNia.Api.Models;

public sealed record FiscalEntryGestoresProductOptionDto(
    long ProductId,
    int ProductCode,
    [property: Required, MaxLength(250)] string Description,
    [property: MaxLength(20)] string? Barcode,
    decimal CostPrice,
    decimal SalePrice);
