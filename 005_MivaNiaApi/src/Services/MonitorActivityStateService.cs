using System.Collections.Concurrent;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

/// <summary>Progress of the long monitor activities, kept in memory by key for the activity/{key} route.</summary>
public sealed class MonitorActivityStateService : IMonitorActivityStateService
{
    private readonly ConcurrentDictionary<string, MonitorActivityProgressDto> _activities = new(StringComparer.Ordinal);

    public void Begin(string key, string title, string message)
    {
        var now = DateTimeOffset.UtcNow;
        _activities[key] = Idle(key) with { Status = "running", Title = title, Message = message, StartedAt = now, UpdatedAt = now, IsBusy = true };
    }

    /// <summary>Only the values given change; the rest of the snapshot stays.</summary>
    public void Update(
        string key,
        string? status = null,
        string? title = null,
        string? message = null,
        int? returnedItems = null,
        int? productsTotal = null,
        int? productsAnalyzed = null,
        int? productsApplied = null,
        int? productsSkipped = null,
        int? productsFailed = null,
        int? productsChanged = null,
        int? currentProductIndex = null,
        string? currentProductCode = null,
        string? currentProductDescription = null,
        string? currentBranchName = null,
        IReadOnlyList<ProductReturnApplicationModuleProgressDto>? modules = null)
    {
        var current = Get(key);
        _activities[key] = current with
        {
            Status = status ?? current.Status,
            Title = title ?? current.Title,
            Message = message ?? current.Message,
            UpdatedAt = DateTimeOffset.UtcNow,
            ReturnedItems = returnedItems ?? current.ReturnedItems,
            ProductsTotal = productsTotal ?? current.ProductsTotal,
            ProductsAnalyzed = productsAnalyzed ?? current.ProductsAnalyzed,
            ProductsApplied = productsApplied ?? current.ProductsApplied,
            ProductsSkipped = productsSkipped ?? current.ProductsSkipped,
            ProductsFailed = productsFailed ?? current.ProductsFailed,
            ProductsChanged = productsChanged ?? current.ProductsChanged,
            CurrentProductIndex = currentProductIndex ?? current.CurrentProductIndex,
            CurrentProductCode = currentProductCode ?? current.CurrentProductCode,
            CurrentProductDescription = currentProductDescription ?? current.CurrentProductDescription,
            CurrentBranchName = currentBranchName ?? current.CurrentBranchName,
            Modules = modules ?? current.Modules
        };
    }

    public void Finish(string key, string status, string message) =>
        _activities[key] = Get(key) with { Status = status, Message = message, UpdatedAt = DateTimeOffset.UtcNow, IsBusy = false };

    /// <summary>A key never begun reads as "idle".</summary>
    public MonitorActivityProgressDto Get(string key) => _activities.TryGetValue(key, out var activity) ? activity : Idle(key);

    private static MonitorActivityProgressDto Idle(string key) =>
        new(key, "idle", null, null, null, null, false, 0, 0, 0, 0, 0, 0, 0, 0, null, null, null, []);
}
