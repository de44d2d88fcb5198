namespace Core.Domain.Migration;

/// <summary>Placeholder: the migration issue fills in its members.</summary>
public sealed record MigrationCatalogFilter
{
    public string? Erp { get; init; }
}

public sealed record DatabaseImportPreviewJobRequest
{
    public int? TargetBusinessGroupId { get; init; }
    public string? Cnpj { get; init; }
}

/// <summary>Placeholder: the migration issue fills in its members.</summary>
public sealed record DatabaseImportPreviewJobCallbackRequest;
