/*
 * Holds the data records for an import batch: who created it, the create request with its counts,
 * preview JSON and migration query inputs, and the stored summary and record. It also holds the
 * commit plan, audit and result, plus the payloads for the Gestores product import and the fiscal
 * review queue. All are init-only records with no logic of their own. ImportBatchRecord derives
 * from ImportBatchSummary, so a record can be used wherever a summary is expected. The create
 * request repeats the actor fields flat instead of nesting an ImportBatchActor.
 */
using System.Text.Json;
using Core.Domain.Csv;

namespace Core.Domain.Imports;

/// <summary>
/// Carries the same identity and scope fields that appear flat in the create request and the
/// summary. DatabaseImportPreviewJobContext carries an actor of this type with each preview job.
/// </summary>
public sealed record ImportBatchActor
{
    public string AccessMode { get; init; } = string.Empty;
    public string? OneUserId { get; init; }
    public string? OneUserEmail { get; init; }
    public int? BusinessGroupId { get; init; }
    public int? OriginBusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public bool StaffCrossTenantAccess { get; init; }
    public string? Cnpj { get; init; }
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int? GestoresUserId { get; init; }
    public string? GestoresLogin { get; init; }
}

/// <summary>
/// Nothing here checks TotalRows, ValidRows and ErrorRows against each other or against Preview;
/// the caller must keep them consistent.
/// </summary>
public record ImportBatchCreateRequest
{
    public string Kind { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string AccessMode { get; init; } = string.Empty;
    public string? OneUserId { get; init; }
    public string? OneUserEmail { get; init; }
    public int? BusinessGroupId { get; init; }
    public int? OriginBusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public bool StaffCrossTenantAccess { get; init; }
    public string? Cnpj { get; init; }
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int? GestoresUserId { get; init; }
    public string? GestoresLogin { get; init; }
    public int TotalRows { get; init; }
    public int ValidRows { get; init; }
    public int ErrorRows { get; init; }
    public JsonElement Preview { get; init; }
    /// <summary>
    /// The migration fields mirror MigrationQuery, so a batch built from a database query records
    /// which query set, version, checksum and publication time produced its rows.
    /// </summary>
    public string? MigrationJobId { get; init; }
    public string? LegacyErpId { get; init; }
    public string? LegacyErpVersionId { get; init; }
    public string? LegacyErpName { get; init; }
    public string? LegacyErpVersionLabel { get; init; }
    public int? QueryContractVersion { get; init; }
    public string? QuerySetId { get; init; }
    public string? QueryVersionId { get; init; }
    public int? QueryVersion { get; init; }
    public string? QueryChecksum { get; init; }
    public DateTimeOffset? QueryPublishedAt { get; init; }
    public string? DatabaseType { get; init; }
    public string? ImportType { get; init; }
    /// <summary>
    /// Nullable, so a request without parameters differs from one carrying any JSON value.
    /// </summary>
    public JsonElement? Parameters { get; init; }
}

/// <summary>
/// Not sealed, because ImportBatchRecord extends it. The summary omits the preview JSON, the legacy
/// ERP ids and the parameters; only the record adds those.
/// </summary>
public record ImportBatchSummary
{
    public string BatchId { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string AccessMode { get; init; } = string.Empty;
    public string? OneUserId { get; init; }
    public string? OneUserEmail { get; init; }
    public int? BusinessGroupId { get; init; }
    public int? OriginBusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public bool StaffCrossTenantAccess { get; init; }
    public string? Cnpj { get; init; }
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int? GestoresUserId { get; init; }
    public string? GestoresLogin { get; init; }
    public int TotalRows { get; init; }
    public int ValidRows { get; init; }
    public int ErrorRows { get; init; }
    public string? MigrationJobId { get; init; }
    public string? LegacyErpName { get; init; }
    public string? LegacyErpVersionLabel { get; init; }
    public int? QueryContractVersion { get; init; }
    public string? QuerySetId { get; init; }
    public string? QueryVersionId { get; init; }
    public int? QueryVersion { get; init; }
    public string? QueryChecksum { get; init; }
    public DateTimeOffset? QueryPublishedAt { get; init; }
    public string? DatabaseType { get; init; }
    public string? ImportType { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// The LastCommit fields follow ImportBatchCommitAudit field by field. They are all nullable,
    /// so a batch with no commit can leave them empty.
    /// </summary>
    public DateTimeOffset? LastCommitAt { get; init; }
    public string? LastCommitStatus { get; init; }
    public string? LastCommitMessage { get; init; }
    public string? LastCommitOneUserId { get; init; }
    public string? LastCommitOneUserEmail { get; init; }
    public int? LastCommitGestoresUserId { get; init; }
    public string? LastCommitGestoresLogin { get; init; }
    public string? LastCommitAuditUser { get; init; }
    public int? LastCommitOperationalBranch { get; init; }
    public int? LastCommitCadastroBranch { get; init; }
}

/// <summary>A summary with the stored preview and the migration query inputs.</summary>
public sealed record ImportBatchRecord : ImportBatchSummary
{
    /// <summary>
    /// A record created without a preview holds a default JsonElement, whose ValueKind is Undefined
    /// rather than Null.
    /// </summary>
    public JsonElement Preview { get; init; }
    public string? LegacyErpId { get; init; }
    public string? LegacyErpVersionId { get; init; }
    public JsonElement? Parameters { get; init; }
}

/// <summary>
/// One commit attempt with the One and Gestores identities behind it. Status is a required string,
/// while BatchStatus is optional.
/// </summary>
public sealed record ImportBatchCommitAudit
{
    public string? BatchStatus { get; init; }
    public string Status { get; init; } = string.Empty;
    public DateTimeOffset CommittedAt { get; init; }
    public string? Message { get; init; }
    public string? OneUserId { get; init; }
    public string? OneUserEmail { get; init; }
    public int? GestoresUserId { get; init; }
    public string? GestoresLogin { get; init; }
    public string? AuditUser { get; init; }
    public int? OperationalBranch { get; init; }
    /// <summary>
    /// The same operational and cadastro branch pair that GestoresBranchResolution and the commit
    /// plan carry.
    /// </summary>
    public int? CadastroBranch { get; init; }
}

/// <summary>
/// Shared by the commit plan and the commit result, so the same item list can be shown before and
/// after a commit.
/// </summary>
public sealed record ImportBatchCommitPlanItem
{
    public int RowNumber { get; init; }
    public string Barcode { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>create, update or skip.</summary>
    public string Action { get; init; } = string.Empty;
    public string? Reason { get; init; }
    /// <summary>
    /// Reason and ProductId are optional on each item.
    /// </summary>
    public long? ProductId { get; init; }
}

/// <summary>
/// OperationalBranch, CadastroBranch and SharedCadastro have the same shape as
/// GestoresBranchResolution. SequencesReady and MissingSequences match the Ready and MissingTables
/// of a GestoresSequenceStatus.
/// </summary>
public sealed record ImportBatchCommitPlan
{
    public string BatchId { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public int OperationalBranch { get; init; }
    public int CadastroBranch { get; init; }
    public bool SharedCadastro { get; init; }
    public bool SequencesReady { get; init; }
    public IReadOnlyList<string> MissingSequences { get; init; } = [];
    /// <summary>
    /// These counts are stored beside Items rather than computed from them. Nothing here keeps them
    /// equal to the number of create, update and skip items.
    /// </summary>
    public int CreateCount { get; init; }
    public int UpdateCount { get; init; }
    public int SkipCount { get; init; }
    public IReadOnlyList<ImportBatchCommitPlanItem> Items { get; init; } = [];
}

/// <summary>
/// Success and Status are separate fields, so a failed commit can still report a status, a message
/// and its items.
/// </summary>
public sealed record ImportBatchCommitResult
{
    public bool Success { get; init; }
    public string BatchId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public int OperationalBranch { get; init; }
    public int CadastroBranch { get; init; }
    public int Created { get; init; }
    public int Updated { get; init; }
    public int Skipped { get; init; }
    public IReadOnlyList<ImportBatchCommitPlanItem> Items { get; init; } = [];
}

/// <summary>The products of a batch to write into the catalog of one Gestores branch.</summary>
public sealed record GestoresProductImport
{
    /// <summary>
    /// Only the cadastro branch is carried, not the operational one, together with the raw CSV
    /// product rows to write.
    /// </summary>
    public int CadastroBranch { get; init; }
    public string AuditUser { get; init; } = string.Empty;
    public IReadOnlyList<CsvProductRow> Products { get; init; } = [];
}

/// <summary>Action is created or updated.</summary>
public sealed record GestoresProductImportResult(string Barcode, long ProductId, string Action);

/// <summary>
/// ProductFiscalReviewService.ListPendingAsync builds these items for valid rows with an empty NCM.
/// </summary>
public sealed record ProductFiscalReviewItem
{
    public int RowNumber { get; init; }
    public string Barcode { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public IReadOnlyList<string> MissingFields { get; init; } = [];
}

public sealed record ProductFiscalReviewQueue
{
    public string BatchId { get; init; } = string.Empty;
    /// <summary>
    /// Set by the review service to the length of Items.
    /// </summary>
    public int Pending { get; init; }
    public IReadOnlyList<ProductFiscalReviewItem> Items { get; init; } = [];
}
