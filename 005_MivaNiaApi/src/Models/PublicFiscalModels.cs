/*
 * Immutable records that carry the progress of a product lookup batch, with its nested items, and
 * the per-product monitoring state, plus an optional conformance result.
 */
namespace MivaNia.Api.Models;

/// <summary>
/// The counters are plain ints, and nothing here checks them against Total or Items.Count.
/// </summary>
public sealed record ProductLookupBatchDto(
    Guid Id,
    DateTimeOffset StartedAt,
    string Status,
    int Total,
    int Processed,
    int Changed,
    int Failed,
    int Skipped,
    string? CurrentProductCode,
    string? CurrentBranch,
    IReadOnlyList<ProductLookupItemDto> Items);

public sealed record ProductMonitorDto(
    string Code,
    string Description,
    string? Ean,
    string? Ncm,
    string? Barcode,
    string? IcmsDescription,
    string? PisCofinsDescription,
    string? IbsCbsDescription,
    string IcmsReturnStatus,
    string PisCofinsReturnStatus,
    string IbsCbsReturnStatus,
    string BranchId,
    string Branch,
    bool ActiveInGestores,
    bool Lc224Active,
    string Condition,
    DateTimeOffset? SentAt,
    DateTimeOffset? ReceivedAt,
    DateTimeOffset? LastActivityAt,
    IReadOnlyList<string> Changes,
    string UserAction,
    string? ReviewMessage,
    string? ApplicationIssueMessage,
    string? ApplicationIssueKind,
    bool HasApplicationIssue)
{
    /// <summary>
    /// This is outside the positional constructor, so it stays null unless set in an object
    /// initializer; with-expressions copy it.
    /// </summary>
    public ProductConformanceDto? Conformance { get; init; }
}
