/*
 * Holds progress state for monitor activities keyed by string. MonitorActivityKeys lists three
 * such keys. Begin, Update and Finish set the state for a key, and Get reads it back as a
 * MonitorActivityProgressDto.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public static class MonitorActivityKeys
{
    public const string MixFiscalReturns = "mixfiscal-returns";
    public const string MixFiscalReturnRecovery = "mixfiscal-return-recovery";
    public const string MixFiscalSped0200 = "mixfiscal-sped0200";
}

public interface IMonitorActivityStateService
{
    void Begin(string key, string title, string message);

    /// <summary>
    /// Every argument except key defaults to null, so a caller can name only the fields it sets,
    /// including an optional list of per-module progress.
    /// </summary>
    void Update(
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
        IReadOnlyList<ProductReturnApplicationModuleProgressDto>? modules = null);

    void Finish(string key, string status, string message);

    /// <summary>
    /// Returns a non-nullable DTO for any key passed in.
    /// </summary>
    MonitorActivityProgressDto Get(string key);
}
