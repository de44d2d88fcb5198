/*
 * Contract for a per-branch review snapshot of normalized MixFiscal return records.
 * ReplaceBranchSnapshotAsync writes one branch's records. The other three calls read a summary, a
 * report file, or the current items.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IMixFiscalReviewSnapshotService
{
    Task ReplaceBranchSnapshotAsync(
        GestoresConnectionSettingsDto settings,
        BranchIntegrationSettingsDto branch,
        IReadOnlyList<MixFiscalNormalizedReturnRecord> records,
        CancellationToken cancellationToken);

    Task<MixFiscalReviewDescriptionSummaryDto> GetSummaryAsync(
        GestoresConnectionSettingsDto settings,
        string? branchCnpj,
        CancellationToken cancellationToken);

    Task<ProductReportFileDto> GetReportAsync(
        GestoresConnectionSettingsDto settings,
        string? branchCnpj,
        CancellationToken cancellationToken);

    /// <summary>
    /// Items come back keyed by string. branchId is nullable here, as is branchCnpj in the summary
    /// and report calls.
    /// </summary>
    Task<IReadOnlyDictionary<string, MixFiscalReviewDescriptionItemDto>> GetCurrentItemsAsync(
        GestoresConnectionSettingsDto settings,
        string? branchId,
        CancellationToken cancellationToken);
}
