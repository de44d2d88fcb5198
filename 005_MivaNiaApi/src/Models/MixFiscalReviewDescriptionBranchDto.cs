/*
 * Per-branch record of pending item count, last completion time and an optional tax status that is
 * null when omitted.
 */
namespace MivaNia.Api.Models;

public sealed record MixFiscalReviewDescriptionBranchDto(
    string BranchId,
    string? BranchName,
    string? BranchCnpj,
    int PendingItems,
    DateTimeOffset? LastCompletedAt,
    MixFiscalTaxStatusDto? TaxStatus = null);
