/*
 * Turns an uploaded CSV stream into previews. Read buffers and decodes the stream, picks the
 * delimiter from the header line and lets Parse split the records; the first record becomes the
 * headers. Preview keys each row's raw fields by header text. Typed matches normalized headers
 * through CsvRowReader, and PreviewProducts or PreviewProductPackages build a typed row and
 * collect its error messages. No instance state is kept, and the barcode duplicate map lives only
 * for one PreviewProducts call.
 */
using System.Globalization;
using System.Text;
using Core.Domain.Csv;

namespace Core.Application.Csv;

/// <summary>
/// Reads the CSV files of the import screens: UTF-8 (with or without BOM) or, when the bytes are
/// not valid UTF-8, Windows-1252 as Excel saves them; delimiter ';', ',' or tab, taken from the
/// header line; fields quoted with '"' ("" inside a quoted field is one quote, line breaks allowed).
/// </summary>
public sealed class CsvImportService
{
    /// <summary>
    /// Aliases are matched against normalized headers, so they are lower case, unaccented and have
    /// no spaces. Get tries them in array order, so a file with both ean and codigobarras columns
    /// is read from codigobarras.
    /// </summary>
    private static readonly string[] BarcodeColumns = ["codigobarras", "codbarras", "codigodebarras", "ean", "gtin", "barcode"];
    private static readonly string[] DescriptionColumns = ["descricao", "description", "produto", "nome"];
    private static readonly string[] SalePriceColumns = ["precovenda", "preco", "saleprice"];
    private static readonly string[] CostPriceColumns = ["precocusto", "custo", "costprice"];
    private static readonly string[] PackageBarcodeColumns = ["codigobarrasembalagem", "eanembalagem", "embalagem", "packagebarcode"];
    private static readonly string[] QuantityColumns = ["quantidade", "qtde", "qtd", "quantity"];

    /// <summary>
    /// Registers the code-page encodings once per process, which Encoding.GetEncoding(1252) in Read
    /// needs on .NET Core.
    /// </summary>
    static CsvImportService() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public CsvPreview Preview(Stream stream)
    {
        var table = Read(stream);
        // Missing trailing fields read as empty, and fields beyond the header count are dropped. A
        // repeated header name keeps the first column's value. A row whose field count differs
        // gets one message: 3 headers and 2 fields give "Linha com 2 colunas; o cabecalho tem 3."
        var rows = table.Rows
            .Select(row => new CsvImportRow<IReadOnlyDictionary<string, string>>(
                row.Number,
                table.Headers.Select((header, index) => (header, value: index < row.Fields.Count ? row.Fields[index] : string.Empty))
                    .GroupBy(pair => pair.header)
                    .ToDictionary(group => group.Key, group => group.First().value),
                row.Fields.Count == table.Headers.Count
                    ? []
                    : [$"Linha com {row.Fields.Count} colunas; o cabecalho tem {table.Headers.Count}."]))
            .ToArray();
        return new CsvPreview
        {
            Delimiter = table.Delimiter.ToString(),
            Encoding = table.Encoding,
            Headers = table.Headers,
            TotalRows = rows.Length,
            ValidRows = rows.Count(row => row.Valid),
            ErrorRows = rows.Count(row => !row.Valid),
            Rows = rows
        };
    }

    // People and financial titles are no longer imported: Program.cs answers their routes 410 before they get here.
    public CsvPreview PreviewPeople(Stream stream, string kind) => Preview(stream);

    public CsvPreview PreviewFinancialTitles(Stream stream, string kind) => Preview(stream);

    public CsvImportPreview<CsvProductRow> PreviewProducts(Stream stream)
    {
        // Maps each barcode to the row where it first appeared, within this one file. If rows 2
        // and 5 share a barcode, row 5 gets an error naming linha 2.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        return Typed(stream, "products", (row, errors) =>
        {
            // Digits keeps only digits, so "7891 000-1234" becomes 78910001234. Blank price cells
            // give null with no error; unparsable ones add a message.
            var product = new CsvProductRow
            {
                Barcode = Digits(row.Get(BarcodeColumns)),
                Description = row.Get(DescriptionColumns).Trim(),
                Ncm = Digits(row.Get("ncm")),
                Cest = Digits(row.Get("cest")),
                SalePrice = ParseDecimal(row.Get(SalePriceColumns), "Preco de venda", errors),
                CostPrice = ParseDecimal(row.Get(CostPriceColumns), "Preco de custo", errors)
            };
            ValidateBarcode(product.Barcode, "Codigo de barras", errors);
            // Empty barcodes skip the duplicate check, since ValidateBarcode already reported
            // them. A barcode of the wrong length is still recorded, so its repeats are flagged
            // too.
            if (product.Barcode.Length > 0 && !seen.TryAdd(product.Barcode, row.Number))
            {
                errors.Add($"Codigo de barras repetido no arquivo (linha {seen[product.Barcode]}).");
            }

            if (product.Description.Length == 0)
            {
                errors.Add("Descricao obrigatoria.");
            }
            else if (product.Description.Length > 120)
            {
                errors.Add("Descricao com mais de 120 caracteres.");
            }

            // NCM and CEST are optional: after stripping, each must be empty or exactly 8 and 7
            // digits.
            if (product.Ncm.Length is not (0 or 8))
            {
                errors.Add("NCM deve ter 8 digitos.");
            }

            if (product.Cest.Length is not (0 or 7))
            {
                errors.Add("CEST deve ter 7 digitos.");
            }

            return product;
        });
    }

    public CsvImportPreview<CsvProductPackageRow> PreviewProductPackages(Stream stream)
    {
        return Typed(stream, "product-packages", (row, errors) =>
        {
            // A missing or unparsable quantity becomes 0 and so also fails the greater-than-zero
            // check. A blank cell yields one message; text such as abc yields two.
            var package = new CsvProductPackageRow
            {
                Barcode = Digits(row.Get(BarcodeColumns)),
                PackageBarcode = Digits(row.Get(PackageBarcodeColumns)),
                Quantity = ParseDecimal(row.Get(QuantityColumns), "Quantidade", errors) ?? 0m,
                Description = row.Get(DescriptionColumns).Trim()
            };
            ValidateBarcode(package.Barcode, "Codigo de barras do produto", errors);
            ValidateBarcode(package.PackageBarcode, "Codigo de barras da embalagem", errors);
            if (package.Quantity <= 0m)
            {
                errors.Add("Quantidade da embalagem deve ser maior que zero.");
            }

            return package;
        });
    }

    /// <summary>
    /// Headers are normalized once per file and shared by every row's CsvRowReader. Each row gets
    /// its own error list, while the result's Headers keep the original trimmed text.
    /// </summary>
    private static CsvImportPreview<T> Typed<T>(Stream stream, string kind, Func<CsvRowReader, List<string>, T> parse)
    {
        var table = Read(stream);
        var headers = table.Headers.Select(NormalizeHeader).ToArray();
        var rows = table.Rows
            .Select(row =>
            {
                var errors = new List<string>();
                var data = parse(new CsvRowReader(headers, row), errors);
                return new CsvImportRow<T>(row.Number, data, errors);
            })
            .ToArray();
        return new CsvImportPreview<T>
        {
            Kind = kind,
            Delimiter = table.Delimiter.ToString(),
            Encoding = table.Encoding,
            Headers = table.Headers,
            TotalRows = rows.Length,
            ValidRows = rows.Count(row => row.Valid),
            ErrorRows = rows.Count(row => !row.Valid),
            Rows = rows
        };
    }

    /// <summary>
    /// Only the digit count is checked, not a check digit. A cell holding only letters or
    /// punctuation is stripped to empty and reported as missing.
    /// </summary>
    private static void ValidateBarcode(string barcode, string label, List<string> errors)
    {
        if (barcode.Length == 0)
        {
            errors.Add($"{label} obrigatorio.");
        }
        else if (barcode.Length is not (8 or 12 or 13 or 14))
        {
            errors.Add($"{label} deve ter 8, 12, 13 ou 14 digitos.");
        }
    }

    /// <summary>Accepts 1234,56, 1.234,56 and 1234.56; blank is null.</summary>
    private static decimal? ParseDecimal(string value, string label, List<string> errors)
    {
        // "R$ 1.234,56" loses the R$, contains a comma, drops its dots and swaps the comma, giving
        // 1234.56. "1234.56" has no comma and parses as is. NumberStyles.Number admits a leading
        // minus, so negatives parse but fail the >= 0 test.
        var text = value.Trim().Replace("R$", string.Empty).Trim();
        if (text.Length == 0)
        {
            return null;
        }

        if (text.Contains(','))
        {
            text = text.Replace(".", string.Empty).Replace(',', '.');
        }

        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) && parsed >= 0m)
        {
            return parsed;
        }

        errors.Add($"{label} invalido: {value.Trim()}.");
        return null;
    }

    private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());

    /// <summary>"Código de Barras" becomes codigodebarras: lower case, no accents, letters and digits only.</summary>
    private static string NormalizeHeader(string header)
    {
        var builder = new StringBuilder();
        // FormD splits an accented letter into a base letter and a combining mark. The mark is not
        // a letter or digit, so it is dropped along with spaces and punctuation.
        foreach (var ch in header.Normalize(NormalizationForm.FormD))
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
        }

        return builder.ToString();
    }

    private static CsvTable Read(Stream stream)
    {
        // The upload is buffered because decoding may run twice. The strict UTF8Encoding throws on
        // an invalid byte sequence, which sends the same bytes to Windows-1252. A UTF-8 BOM
        // decodes to U+FEFF, which TrimStart removes.
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        string text;
        string encoding;
        try
        {
            text = new UTF8Encoding(false, true).GetString(bytes);
            encoding = "utf-8";
        }
        catch (DecoderFallbackException)
        {
            text = Encoding.GetEncoding(1252).GetString(bytes);
            encoding = "windows-1252";
        }

        text = text.TrimStart('\uFEFF');
        // Only the first physical line is counted. OrderByDescending keeps input order on ties, so
        // equal counts, including zero, choose ';' before ',' and tab: "a;b,c" gives ';'.
        var headerLine = text.Split('\n', 2)[0];
        var delimiter = new[] { ';', ',', '\t' }
            .OrderByDescending(candidate => headerLine.Count(ch => ch == candidate))
            .First();

        var records = Parse(text, delimiter);
        // An empty file, or one with only blank lines, has no header record and is refused.
        if (records.Count == 0)
        {
            throw new InvalidOperationException("Arquivo CSV sem cabecalho.");
        }

        var headers = records[0].Fields.Select(field => field.Trim()).ToArray();
        return new CsvTable(delimiter, encoding, headers, records.Skip(1).ToArray());
    }

    /// <summary>Splits the text into records, skipping blank lines; Number is the line where the record starts.</summary>
    private static List<CsvRecord> Parse(string text, char delimiter)
    {
        // line counts every newline, including those inside quoted fields. This keeps recordLine,
        // where the next record starts, true to the file after multi-line fields.
        var records = new List<CsvRecord>();
        var fields = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        var line = 1;
        var recordLine = 1;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (inQuotes)
            {
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (ch == '"')
                {
                    inQuotes = false;
                }
                else
                {
                    if (ch == '\n')
                    {
                        line++;
                    }

                    field.Append(ch);
                }
            }
            else if (ch == '"' && field.Length == 0)
            {
                // A quote opens quoting only at the start of a field; elsewhere it is kept as
                // text. Text after a closing quote joins the same field, so "ab"c reads as abc.
                inQuotes = true;
            }
            else if (ch == delimiter)
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else if (ch == '\n')
            {
                EndRecord();
                line++;
                recordLine = line;
            }
            else if (ch != '\r')
            {
                // Carriage returns are dropped only outside quotes. CRLF files parse like LF
                // files, while a \r inside a quoted field is kept.
                field.Append(ch);
            }
        }

        // Flushes the last record when the text has no final newline. If a quote is never closed,
        // everything after it has gone into that one field.
        EndRecord();
        return records;

        void EndRecord()
        {
            fields.Add(field.ToString());
            field.Clear();
            // Records whose fields are all blank, such as an empty line or ';;;', are dropped,
            // though their lines still count.
            if (fields.Any(value => value.Trim().Length > 0))
            {
                records.Add(new CsvRecord(recordLine, fields.ToArray()));
            }

            fields.Clear();
        }
    }

    private sealed record CsvRecord(int Number, IReadOnlyList<string> Fields);

    private sealed record CsvTable(char Delimiter, string Encoding, IReadOnlyList<string> Headers, IReadOnlyList<CsvRecord> Rows);

    /// <summary>
    /// Get returns the first column, trying names in order, whose normalized header matches exactly
    /// and that the record reaches. Otherwise it returns an empty string, so absent columns and
    /// short rows read as blank.
    /// </summary>
    private sealed class CsvRowReader(IReadOnlyList<string> headers, CsvRecord record)
    {
        public int Number => record.Number;

        public string Get(params string[] names)
        {
            foreach (var name in names)
            {
                for (var index = 0; index < headers.Count; index++)
                {
                    if (headers[index] == name && index < record.Fields.Count)
                    {
                        return record.Fields[index];
                    }
                }
            }

            return string.Empty;
        }
    }
}
