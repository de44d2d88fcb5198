/*
 * Contract for checking MixFiscal returns. It offers a lookup from a ProductMonitorDto, an
 * on-demand check of one product by branch, product code and current barcode, and a branch-wide
 * check.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IMixFiscalReturnCheckService
{
    Task<MixFiscalReturnCheckResultDto> LookupProductAsync(
        IntegrationSettingsDto settings,
        ProductMonitorDto product,
        CancellationToken cancellationToken);

    Task<MixFiscalReturnCheckResultDto> CheckProductNowAsync(
        IntegrationSettingsDto settings,
        string branchId,
        string productCode,
        string currentBarcode,
        CancellationToken cancellationToken);

    /// <summary>
    /// The optional recordsBatchHandler receives two strings, a list of normalized return records
    /// and the token, and returns a Task.
    /// </summary>
    Task<MixFiscalReturnCheckResultDto> CheckNowAsync(
        IntegrationSettingsDto settings,
        string branchId,
        CancellationToken cancellationToken,
        Func<string, string, IReadOnlyList<MixFiscalNormalizedReturnRecord>, CancellationToken, Task>? recordsBatchHandler = null);
}
