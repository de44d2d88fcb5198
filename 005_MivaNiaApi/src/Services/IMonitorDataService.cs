/*
 * Contract for the monitor's dashboard, branch, queue, event, product and settings data, including
 * saving settings and replacing the branch list.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IMonitorDataService
{
    DashboardSummaryDto GetSummary();
    IReadOnlyList<BranchMonitorDto> GetBranches();
    IReadOnlyList<QueueStatusDto> GetQueues();
    IReadOnlyList<IntegrationEventDto> GetEvents();
    ProductMonitorResponseDto GetProducts();
    IntegrationSettingsDto GetSettings();
    IntegrationSettingsDto SaveSettings(IntegrationSettingsDto settings);
    void ReplaceBranches(IReadOnlyList<BranchMonitorDto> branches);

    /// <summary>
    /// Default implementation that reads the current settings, awaits the caller's transformation,
    /// then saves and returns whatever SaveSettings produces.
    /// </summary>
    async Task<IntegrationSettingsDto> UpdateSettingsAsync(
        Func<IntegrationSettingsDto, Task<IntegrationSettingsDto>> update,
        CancellationToken cancellationToken)
    {
        var updated = await update(GetSettings());
        return SaveSettings(updated);
    }
}
