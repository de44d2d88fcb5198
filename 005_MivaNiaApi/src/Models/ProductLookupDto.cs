/*
 * Immutable records for a batch lookup of products, each keyed by branch and product code.
 */
namespace MivaNia.Api.Models;

public sealed record ProductLookupKeyDto(
    string BranchId,
    string ProductCode);

public sealed record ProductLookupBatchRequestDto(
    IReadOnlyList<ProductLookupKeyDto> Items);

/// <summary>
/// Repeats the lookup key next to a status and message.
/// </summary>
public sealed record ProductLookupItemDto(
    string BranchId,
    string ProductCode,
    string Status,
    string Message);
