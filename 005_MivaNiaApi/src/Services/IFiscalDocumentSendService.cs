/*
 * Contract for sending fiscal documents. Three variants cover every enabled branch: the default
 * send, a full load, or a start-to-end date window. A fourth targets a single branch and takes an
 * optional progress callback. Every call carries a request id and returns an int.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IFiscalDocumentSendService
{
    Task<int> SendForAllEnabledBranchesAsync(IntegrationSettingsDto settings, long requestId, CancellationToken cancellationToken);
    Task<int> SendFullLoadForAllEnabledBranchesAsync(IntegrationSettingsDto settings, long requestId, CancellationToken cancellationToken);
    Task<int> SendPeriodForAllEnabledBranchesAsync(IntegrationSettingsDto settings, long requestId, DateTime startDate, DateTime endDate, CancellationToken cancellationToken);
    Task<int> SendForBranchAsync(IntegrationSettingsDto settings, long requestId, BranchIntegrationSettingsDto branch, CancellationToken cancellationToken, Action<FiscalDocumentSendProgress>? progress = null);
}
