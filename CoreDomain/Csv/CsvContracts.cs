namespace Core.Domain.Csv;

/// <summary>The generic preview: the file's columns and its rows as read, without typing.</summary>
public sealed record CsvPreview
{
    public string Delimiter { get; init; } = ";";
    public string Encoding { get; init; } = string.Empty;
    public IReadOnlyList<string> Headers { get; init; } = [];
    public int TotalRows { get; init; }
    public int ValidRows { get; init; }
    public int ErrorRows { get; init; }
    public IReadOnlyList<CsvImportRow<IReadOnlyDictionary<string, string>>> Rows { get; init; } = [];
}

/// <summary>A typed preview: each data row with its parsed values or its errors.</summary>
public sealed record CsvImportPreview<T>
{
    public string Kind { get; init; } = string.Empty;
    public string Delimiter { get; init; } = ";";
    public string Encoding { get; init; } = string.Empty;
    public IReadOnlyList<string> Headers { get; init; } = [];
    public int TotalRows { get; init; }
    public int ValidRows { get; init; }
    public int ErrorRows { get; init; }
    public IReadOnlyList<CsvImportRow<T>> Rows { get; init; } = [];
}

/// <summary>RowNumber is the file line (the header is line 1).</summary>
public sealed record CsvImportRow<T>(int RowNumber, T? Data, IReadOnlyList<string> Errors)
{
    public bool Valid => Errors.Count == 0;
}

public sealed record CsvProductRow
{
    public string Barcode { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Ncm { get; init; } = string.Empty;
    public string Cest { get; init; } = string.Empty;
    public decimal? SalePrice { get; init; }
    public decimal? CostPrice { get; init; }
}

public sealed record CsvProductPackageRow
{
    public string Barcode { get; init; } = string.Empty;
    public string PackageBarcode { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public string Description { get; init; } = string.Empty;
}
