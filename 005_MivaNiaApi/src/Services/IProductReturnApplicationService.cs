/*
 * Contract for applying normalized MixFiscal return records to products across branches, or for
 * applying what is pending for one branchId. Both calls accept an optional progress callback.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IProductReturnApplicationService
{
    /// <summary>
    /// catalogIdentityValidated and preserveLc224Flag default to false, so a caller opts in to each
    /// one.
    /// </summary>
    Task<ProductReturnApplicationResultDto> ApplyAsync(
        IntegrationSettingsDto settings,
        IReadOnlyList<BranchMonitorDto> branches,
        IReadOnlyList<MixFiscalNormalizedReturnRecord> records,
        CancellationToken cancellationToken,
        bool catalogIdentityValidated = false,
        Action<ProductReturnApplicationProgressDto>? progress = null,
        bool preserveLc224Flag = false);

    Task<ProductReturnApplicationResultDto> ApplyPendingAsync(
        IntegrationSettingsDto settings,
        IReadOnlyList<BranchMonitorDto> branches,
        string branchId,
        CancellationToken cancellationToken,
        Action<ProductReturnApplicationProgressDto>? progress = null);
}
