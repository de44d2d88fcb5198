/*
 * Immutable records for a branch's product tax dashboard, holding per-topic entries, cumulative
 * change counts and optional last sent and returned timestamps.
 */
namespace MivaNia.Api.Models;

public sealed record ProductTaxDashboardDto(
    DateTimeOffset GeneratedAt,
    string BranchId,
    IReadOnlyList<ProductTaxTopicDashboardDto> Topics,
    IReadOnlyList<ProductTaxCumulativeChangeDto> CumulativeChanges,
    DateTimeOffset? LastProductSentAt = null,
    DateTimeOffset? LastProductReturnedAt = null);

/// <summary>
/// Both timestamps are nullable, so an entry can carry a count without first or last change dates.
/// </summary>
public sealed record ProductTaxCumulativeChangeDto(
    string Key,
    string Label,
    long Count,
    DateTimeOffset? FirstChangedAt,
    DateTimeOffset? LastChangedAt);
