/*
 * Declares immutable records nested in the product monitor service that carry product rows, send
 * events, return states, tax count snapshots and cached dashboards; being records, they compare by
 * value.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed partial class ProductMonitorService : IProductMonitorService
{
    /// <summary>
    /// The last two fields default to empty strings, so callers may leave out unexpected CBENEF
    /// CSTs and deleted tax rules.
    /// </summary>
    private sealed record ProductRow(
        string Code,
        string Description,
        string Ean,
        string Ncm,
        DateTimeOffset RegisteredAt,
        string BranchId,
        string BranchName,
        bool Active,
        string IcmsDescription,
        string PisCofinsDescription,
        string IbsCbsDescription,
        bool Lc224Active,
        string FiscalRegime,
        string MissingCbenefCsts,
        string UnexpectedCbenefCsts = "",
        string DeletedTaxRules = "");

    /// <summary>
    /// Both timestamps are nullable, so an event can exist before it has been sent or received.
    /// </summary>
    private sealed record ProductSendEvent(
        string Status,
        DateTimeOffset? SentAt,
        DateTimeOffset? ReceivedAt);

    /// <summary>
    /// Topic statuses map a topic key to its status text, alongside the list of affected fields.
    /// </summary>
    private sealed record ProductReturnState(
        string Status,
        DateTimeOffset ReceivedAt,
        DateTimeOffset ActivityAt,
        string ReviewMessage,
        string ApplicationIssueMessage,
        string ApplicationIssueKind,
        IReadOnlyList<string> Fields,
        IReadOnlyDictionary<string, string> TopicStatuses);

    private sealed partial record ProductFilterOptionsCacheEntry;

    /// <summary>
    /// Pairs tax status counts with the moment they were captured.
    /// </summary>
    private sealed record ProductTaxInitialSnapshot(
        ProductTaxStatusCountsDto Counts,
        DateTimeOffset CapturedAt);

    private sealed partial record TaxDashboardCacheEntry(
        DateTimeOffset CapturedAt,
        ProductTaxDashboardDto Dashboard);
}
