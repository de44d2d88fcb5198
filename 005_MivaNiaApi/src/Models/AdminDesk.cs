/*
 * Defines the transfer shapes and settings classes for a fiscal-tax admin desk. These cover tax
 * jobs and their snapshots, paged row listings, stop thresholds, global lifecycle targets, email
 * notification settings and product activate, deactivate and update requests. The job and snapshot
 * records share the same job metadata, and only the snapshot also carries column settings and
 * rows. AdminDeskSettingsDto repeats the global fields and derives currency amounts and a
 * target-reached flag from the stored cent values.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MivaNia.Api.Models;

/// <summary>
/// One tax column; every FiscalTaxSnapshotCellDto repeats Column, Name, IdxCst and IdxClasse next
/// to its own Value.
/// </summary>
public sealed record FiscalTaxSettingDto(
    int Column,
    string Name,
    string Type,
    int IdxCst,
    int IdxClasse);

public sealed record FiscalTaxSnapshotCellDto(int Column, string Name, string Value, int IdxCst, int IdxClasse);

public sealed record FiscalTaxSnapshotRowDto(
    int RowNumber,
    string Ncm,
    string Name,
    string Cest,
    string Ano,
    IReadOnlyList<FiscalTaxSnapshotCellDto> Cells);

public sealed record FiscalTaxSnapshotDto(
    string JobId,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string? ErrorMessage,
    string ConfigHash,
    string GitCommit,
    string Marketplace,
    int LatestCsvRow,
    int TotalRows,
    int FilteredOut,
    int DuplicateRows,
    IReadOnlyList<FiscalTaxSettingDto> TaxSettings,
    IReadOnlyList<FiscalTaxSnapshotRowDto> Rows);

/// <summary>
/// Carries the same metadata fields as FiscalTaxSnapshotDto, without the TaxSettings and Rows
/// lists.
/// </summary>
public sealed record FiscalTaxJobDto(
    string JobId,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string? ErrorMessage,
    string ConfigHash,
    string GitCommit,
    string Marketplace,
    int LatestCsvRow,
    int TotalRows,
    int FilteredOut,
    int DuplicateRows);

/// <summary>
/// Unlike FiscalTaxSnapshotRowDto, adds CodFilial and IdProduto to identify the product behind the
/// row.
/// </summary>
public sealed record FiscalTaxRowDto(
    int RowNumber,
    int CodFilial,
    string IdProduto,
    string Ncm,
    string Name,
    string Cest,
    string Ano,
    IReadOnlyList<FiscalTaxSnapshotCellDto> Cells);

/// <summary>
/// TotalRows is independent of Items.Count; the hierarchical filter pair is nullable and may be
/// absent.
/// </summary>
public sealed record FiscalTaxRowsPageDto(
    string JobId,
    int Page,
    int PageSize,
    int TotalRows,
    string? HierarchicalLevel,
    string? HierarchicalValue,
    IReadOnlyList<FiscalTaxRowDto> Items);

/// <summary>
/// Every threshold is nullable, so an unset criterion stays distinct from a zero threshold.
/// </summary>
public sealed class AdminDeskStopCriteria
{
    public decimal? MinBaseCents { get; set; }
    public decimal? MinVfcpCents { get; set; }
    public decimal? MinVicmsDeson { get; set; }
    public decimal? MinPercentChange { get; set; }
}

public sealed class EmailNotificationSettings
{
    /// <summary>
    /// Defaults to disabled, with empty host and credentials and port 587, the usual SMTP
    /// submission port.
    /// </summary>
    public bool Enabled { get; set; } = false;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 587;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;
    public string FromDisplayName { get; set; } = "TRIBUTA.AI — Motor Fiscal";
}

/// <summary>
/// Holds the same global fields and defaults as AdminDeskSettingsDto, but has no computed members.
/// </summary>
public sealed class AdminDeskGlobalSettings
{
    public bool LifecycleCycleEnabled { get; set; } = false;
    
    public bool StopLifecycleOnTarget { get; set; } = false;
    public decimal GlobalTargetVfcpCents { get; set; } = 355000000;
    public decimal GlobalCurrentVfcpCents { get; set; } = 0;
    public bool ShowFeatureTax { get; set; } = true;
    public decimal GlobalTargetFeatureTaxCents { get; set; } = 355000000;
    public decimal GlobalCurrentFeatureTaxCents { get; set; } = 0;
    public bool ShowCicms { get; set; } = true;

    public EmailNotificationSettings EmailNotification { get; set; } = new();
}

/// <summary>
/// Combines per-cycle options (enabled, sync, apply, cycle length, stop criteria, page size) with a
/// copy of the global settings.
/// </summary>
public class AdminDeskSettingsDto
{
    public bool Enabled { get; set; } = true;
    public bool SyncProductData { get; set; } = false;
    public bool ApplyTaxValues { get; set; } = true;
    public int CycleHours { get; set; } = 24;
    public AdminDeskStopCriteria StopCriteria { get; set; } = new();
    public int PageSize { get; set; } = 500;

    // Global Settings properties
    public bool LifecycleCycleEnabled { get; set; } = false;
    public bool StopLifecycleOnTarget { get; set; } = false;
    public decimal GlobalTargetVfcpCents { get; set; } = 355000000;
    public decimal GlobalCurrentVfcpCents { get; set; } = 0;
    public bool ShowFeatureTax { get; set; } = true;
    public decimal GlobalTargetFeatureTaxCents { get; set; } = 355000000;
    public decimal GlobalCurrentFeatureTaxCents { get; set; } = 0;
    public bool ShowCicms { get; set; } = true;

    public EmailNotificationSettings EmailNotification { get; set; } = new();

    // Computed properties
    public decimal GlobalTargetVfcp => GlobalTargetVfcpCents / 100m;
    public decimal GlobalCurrentVfcp => GlobalCurrentVfcpCents / 100m;
    public decimal GlobalTargetFeatureTax => GlobalTargetFeatureTaxCents / 100m;
    public decimal GlobalCurrentFeatureTax => GlobalCurrentFeatureTaxCents / 100m;
    /// <summary>
    /// True only when current vFCP has reached its target and, if ShowFeatureTax is on, current
    /// feature tax has also reached its target. With the defaults, 0 &gt;= 355000000 fails, so the
    /// flag is false; setting ShowFeatureTax to false drops the second condition.
    /// </summary>
    public bool GlobalTargetReached => (GlobalCurrentVfcpCents >= GlobalTargetVfcpCents) && 
                                       (!ShowFeatureTax || GlobalCurrentFeatureTaxCents >= GlobalTargetFeatureTaxCents);

    /// <summary>
    /// Held as one comma-separated string; nothing in this class splits it into separate
    /// recipients.
    /// </summary>
    public string NotificationEmails { get; set; } = "user.one@company.example, user.two@company.example";
}

public sealed class AdminDeskProductActivateRequestDto
{
    public long IdProduto { get; set; }
    public int CodFilial { get; set; }
    public string? CodProduto { get; set; }
}

public sealed class AdminDeskProductDeactivateRequestDto
{
    public long IdProduto { get; set; }
    public int CodFilial { get; set; }
    public string? CodProduto { get; set; }
}

/// <summary>
/// Old* fields identify the existing product entry, while New* fields carry the values that replace
/// it.
/// </summary>
public sealed class AdminDeskProductUpdateRequestDto
{
    public long OldIdProduto { get; set; }
    public int OldCodFilial { get; set; }
    public string? OldCodProduto { get; set; }

    public long NewIdProduto { get; set; }
    public int NewCodFilial { get; set; }
    public string? NewCodProduto { get; set; }
}
