using System.ComponentModel.DataAnnotations;

namespace MivaNia.Api.Models;

/// <summary>
/// Changes the fraction for a supplier code. Fraction must be at least 0.001.
/// </summary>
public sealed record FiscalEntrySupplierFractionUpdateRequestDto(
    [property: Required, MaxLength(100)] string SupplierCode,
    [property: Range(typeof(decimal), "0.001", "999999999.999")] decimal Fraction,
    [property: MaxLength(1)] string FractionType);
