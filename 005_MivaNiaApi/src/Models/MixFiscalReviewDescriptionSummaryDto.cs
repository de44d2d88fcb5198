/*
 * Overall pending count and last completion time, with a read-only list of per-branch entries.
 */
namespace MivaNia.Api.Models;

public sealed record MixFiscalReviewDescriptionSummaryDto(
    int PendingItems,
    DateTimeOffset? LastCompletedAt,
    IReadOnlyList<MixFiscalReviewDescriptionBranchDto> Branches);
