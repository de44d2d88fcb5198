namespace Core.Domain.Csv;

/// <summary>Placeholder: the CSV imports issue fills in its members.</summary>
public sealed record CsvPreview;
