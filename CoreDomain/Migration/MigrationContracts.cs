using System.Text.Json;
using Core.Domain.Imports;

namespace Core.Domain.Migration;

/// <summary>Erp: a legacy ERP id or name; empty lists every ERP.</summary>
public sealed record MigrationCatalogFilter
{
    public string? Erp { get; init; }
}

/// <summary>The legacy ERPs with their versions and the query sets One publishes for them (without SQL).</summary>
public sealed record MigrationCatalog
{
    public IReadOnlyList<LegacyErp> LegacyErps { get; init; } = [];
    public IReadOnlyList<MigrationQuerySet> QuerySets { get; init; } = [];
}

public sealed record LegacyErp
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<LegacyErpVersion> Versions { get; init; } = [];
}

public sealed record LegacyErpVersion
{
    public string Id { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string DatabaseType { get; init; } = string.Empty;
}

/// <summary>The queries that read one kind of import (ImportType) from one legacy ERP version.</summary>
public sealed record MigrationQuerySet
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string LegacyErpId { get; init; } = string.Empty;
    public string LegacyErpVersionId { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
    public int ContractVersion { get; init; }
    public IReadOnlyList<MigrationQuerySetVersion> Versions { get; init; } = [];
}

public sealed record MigrationQuerySetVersion
{
    public string Id { get; init; } = string.Empty;
    public int Version { get; init; }
    public DateTimeOffset? PublishedAt { get; init; }
}

/// <summary>One version of a query set with its SQL; IsValid and Messages say whether the SQL is a single SELECT.</summary>
public sealed record MigrationQuery
{
    public string QuerySetId { get; init; } = string.Empty;
    public string QueryVersionId { get; init; } = string.Empty;
    public int Version { get; init; }
    public string Name { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
    public int ContractVersion { get; init; }
    public string LegacyErpId { get; init; } = string.Empty;
    public string LegacyErpVersionId { get; init; } = string.Empty;
    public string LegacyErpName { get; init; } = string.Empty;
    public string LegacyErpVersionLabel { get; init; } = string.Empty;
    public string DatabaseType { get; init; } = string.Empty;
    public DateTimeOffset? PublishedAt { get; init; }
    public string Sql { get; init; } = string.Empty;
    public string Checksum { get; init; } = string.Empty;
    public bool IsValid { get; init; }
    public IReadOnlyList<string> Messages { get; init; } = [];
}

public sealed record DatabaseImportPreviewJobRequest
{
    public int? TargetBusinessGroupId { get; init; }
    public string? Cnpj { get; init; }
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public string QuerySetId { get; init; } = string.Empty;
    public int QueryVersion { get; init; }
    public JsonElement? Parameters { get; init; }
}

public sealed record DatabaseImportPreviewJobResult
{
    public bool Submitted { get; init; }
    public string? JobId { get; init; }
    public string? Status { get; init; }
    public IReadOnlyList<string> Messages { get; init; } = [];
    public MigrationQuery? Query { get; init; }
}

/// <summary>What the preview job carries to the store and the store sends back with the rows.</summary>
public sealed record DatabaseImportPreviewJobContext
{
    public ImportBatchActor Actor { get; init; } = new();
    public MigrationQuery Query { get; init; } = new();
    public JsonElement? Parameters { get; init; }
}

/// <summary>The store's answer to a preview job: the query's columns and rows, or its failure.</summary>
public sealed record DatabaseImportPreviewJobCallbackRequest
{
    public string Status { get; init; } = string.Empty;
    public string? Message { get; init; }
    public IReadOnlyList<string> Columns { get; init; } = [];
    public IReadOnlyList<JsonElement> Rows { get; init; } = [];
    public DatabaseImportPreviewJobContext? Context { get; init; }
}

public sealed record DatabaseImportPreviewResult
{
    public bool Accepted { get; init; }
    public bool Duplicate { get; init; }
    public string? BatchId { get; init; }
    public string Message { get; init; } = string.Empty;
}
