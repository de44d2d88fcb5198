/*
 * Immutable records for product detail data: tax details group rules, each rule holds its
 * conditions, and image content pairs raw bytes with their content type.
 */
namespace MivaNia.Api.Models;
public sealed record ProductTaxDetailsDto(
    IReadOnlyList<ProductTaxRuleDetailsDto> Rules);
public sealed record ProductImageContentDto(
    byte[] Content,
    string ContentType);
/// <summary>
/// Status defaults to "active" when the caller does not supply one.
/// </summary>
public sealed record ProductTaxRuleDetailsDto(
    string TaxType,
    string Description,
    IReadOnlyList<ProductTaxConditionDetailsDto> Conditions,
    string Status = "active");
public sealed record ProductTaxConditionDetailsDto(
    string? Scope,
    IReadOnlyDictionary<string, string?> Values);
