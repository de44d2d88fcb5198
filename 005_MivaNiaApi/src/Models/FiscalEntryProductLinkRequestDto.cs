/*
 * Request that links a supplier code to a product through a fraction and a fraction type.
 */
using System.ComponentModel.DataAnnotations;

namespace MivaNia.Api.Models;

/// <summary>
/// These attributes sit on constructor parameters, so ProductId must be at least 1 and Fraction at
/// least 0.001.
/// </summary>
public sealed record FiscalEntryProductLinkRequestDto(
    [Required, MaxLength(100)] string SupplierCode,
    [Range(1, long.MaxValue)] long ProductId,
    [Range(typeof(decimal), "0.001", "999999999.999")] decimal Fraction,
    [MaxLength(1)] string FractionType);
