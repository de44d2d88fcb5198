/*
 * Read-side contract for the product monitor. It offers a single product lookup, a paged and
 * filtered product list, filter options, a tax dashboard, return topics, and two report files.
 * Four of the seven calls take the list of BranchMonitorDto alongside an optional branchId.
 */
using System.Threading;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public interface IProductMonitorService
{
    Task<ProductMonitorDto?> GetProductAsync(GestoresConnectionSettingsDto settings, IReadOnlyList<BranchMonitorDto> branches, string? branchId, string productCode, CancellationToken cancellationToken);
    /// <summary>
    /// The filters are nullable strings, includeInactive and hideDoNotSend are flags, and page and
    /// pageSize pick the slice of results.
    /// </summary>
    Task<ProductMonitorResponseDto> GetProductsAsync(GestoresConnectionSettingsDto settings, IReadOnlyList<BranchMonitorDto> branches, string? branchId, string? condition, string? search, string? groupId, string? subgroupId, string? departmentId, string? sectionId, string? lc224, string? taxChanged, string? activityPeriod, bool includeInactive, bool hideDoNotSend, int page, int pageSize, CancellationToken cancellationToken);
    /// <summary>
    /// The filter options narrow by group, subgroup and department but take no section.
    /// </summary>
    Task<ProductFilterOptionsResponseDto> GetFilterOptionsAsync(GestoresConnectionSettingsDto settings, string? branchId, string? groupId, string? subgroupId, string? departmentId, CancellationToken cancellationToken);
    /// <summary>
    /// Only this call takes forceRefresh, alongside the same hideDoNotSend flag as the product
    /// list.
    /// </summary>
    Task<ProductTaxDashboardDto> GetTaxDashboardAsync(GestoresConnectionSettingsDto settings, IReadOnlyList<BranchMonitorDto> branches, string? branchId, bool hideDoNotSend, bool forceRefresh, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProductReturnTopicDto>> GetProductReturnTopicsAsync(GestoresConnectionSettingsDto settings, string? branchId, string? productCode, string? activityPeriod, CancellationToken cancellationToken);
    /// <summary>
    /// The only report that takes a DateOnly start and end instead of branches; both report calls
    /// take a format string.
    /// </summary>
    Task<ProductReportFileDto> GetLc224ReportAsync(GestoresConnectionSettingsDto settings, DateOnly startDate, DateOnly endDate, string format, CancellationToken cancellationToken);
    Task<ProductReportFileDto> GetApplicationIssuesReportAsync(GestoresConnectionSettingsDto settings, IReadOnlyList<BranchMonitorDto> branches, string? branchId, string format, CancellationToken cancellationToken);
}
