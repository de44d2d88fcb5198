/*
 * Request that changes the fraction and fraction type stored for one supplier code.
 */
using System.ComponentModel.DataAnnotations;

namespace MivaNia.Api.Models;

/// <summary>
/// Fraction must lie between 0.001 and 999999999.999.
/// </summary>
public sealed record FiscalEntrySupplierFractionUpdateRequestDto(
    [Required, MaxLength(100)] string SupplierCode,
    [Range(typeof(decimal), "0.001", "999999999.999")] decimal Fraction,
    [MaxLength(1)] string FractionType);
