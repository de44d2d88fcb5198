/*
 * Immutable records for one page of product monitor rows, returned together with a summary of
 * per-status counts and a cockpit URL.
 */
namespace MivaNia.Api.Models;

public sealed record ProductSummaryDto(
    int Total,
    int LoadedFromGestores,
    int Correct,
    int Corrected,
    int NeedsReview,
    int ApplicationIssues,
    int WaitingUser,
    int WaitingMixFiscal,
    int Failed,
    int ChangedFields);

public sealed record ProductMonitorResponseDto(
    ProductSummaryDto Summary,
    IReadOnlyList<ProductMonitorDto> Products,
    int Page,
    int PageSize,
    int TotalItems,
    string MixFiscalCockpitUrl);
