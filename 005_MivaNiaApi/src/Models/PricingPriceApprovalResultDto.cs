/*
 * Immutable records that report price approval outcomes, both for a single price and as a batch
 * summary.
 */
namespace MivaNia.Api.Models;

public sealed record PricingPriceApprovalResultDto(
    long Id,
    string Status,
    string StatusLabel,
    string Message,
    DateTimeOffset? AppliedAt,
    DateTimeOffset? ApprovedAt,
    DateTimeOffset? ConfirmedAt);

/// <summary>
/// Holds the request, approval and failure counts together with the per-item results and any error
/// messages as text.
/// </summary>
public sealed record PricingPriceBatchApprovalResultDto(
    int Requested,
    int Approved,
    int Failed,
    IReadOnlyList<PricingPriceApprovalResultDto> Items,
    IReadOnlyList<string> Errors);
