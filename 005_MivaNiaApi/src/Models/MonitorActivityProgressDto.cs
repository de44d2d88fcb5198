/*
 * Record reporting progress of a monitored activity: status, timing, busy flag, product counters,
 * current product and branch, and per-module progress.
 */
namespace MivaNia.Api.Models;

/// <summary>
/// Only the text and timestamp fields are nullable; the counters, IsBusy and Modules must always be
/// supplied.
/// </summary>
public sealed record MonitorActivityProgressDto(
    string? Key,
    string? Status,
    string? Title,
    string? Message,
    DateTimeOffset? StartedAt,
    DateTimeOffset? UpdatedAt,
    bool IsBusy,
    int ReturnedItems,
    int ProductsTotal,
    int ProductsAnalyzed,
    int ProductsApplied,
    int ProductsSkipped,
    int ProductsFailed,
    int ProductsChanged,
    int CurrentProductIndex,
    string? CurrentProductCode,
    string? CurrentProductDescription,
    string? CurrentBranchName,
    IReadOnlyList<ProductReturnApplicationModuleProgressDto> Modules);
