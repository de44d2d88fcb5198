/*
 * Unit tests for CsvImportService's preview methods, each fed a CSV built in memory. They check
 * that the delimiter and encoding are detected, that quoted fields, NCM and prices are normalized,
 * and that bad rows are split from good ones. They also cover duplicate barcodes within one file,
 * package rows and the generic preview with its headers and short rows.
 */
using System.Text;
using Core.Application.Csv;

namespace Core.Application.Tests;

public sealed class CsvImportTests
{
    private static readonly CsvImportService Service = new();

    /// <summary>
    /// Encodes the text with the given encoding, UTF-8 when none is given, so the service sees raw
    /// bytes.
    /// </summary>
    private static MemoryStream Csv(string text, Encoding? encoding = null) => new((encoding ?? Encoding.UTF8).GetBytes(text));

    [Fact]
    public void ProductPreviewSplitsValidRowsFromRowsWithErrors()
    {
        // Code page 1252 is not built into .NET; the provider must be registered before
        // GetEncoding(1252).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var preview = Service.PreviewProducts(Csv(
            "Código de Barras;Descrição;NCM;Preço Venda\r\n" +
            "7891234567895;\"ARROZ; TIPO \"\"1\"\"\";1006.30.21;1.234,50\r\n" +
            "12345;;123;abc\r\n",
            Encoding.GetEncoding(1252)));

        Assert.Equal((2, 1, 1, "windows-1252", ";"), (preview.TotalRows, preview.ValidRows, preview.ErrorRows, preview.Encoding, preview.Delimiter));
        var good = preview.Rows[0];
        // NCM dots are removed ("1006.30.21" becomes "10063021"), and "1.234,50" reads with a dot
        // for thousands and a comma for decimals as 1234.50.
        Assert.Equal((2, "7891234567895", "ARROZ; TIPO \"1\"", "10063021", 1234.50m),
            (good.RowNumber, good.Data!.Barcode, good.Data.Description, good.Data.Ncm, good.Data.SalePrice));
        // Missing description, 5-digit barcode, 3-digit NCM and the price "abc" each count as a
        // separate error, so the row has four.
        Assert.Equal(4, preview.Rows[1].Errors.Count);
    }

    [Fact]
    public void ProductPreviewRefusesABarcodeRepeatedInTheFile()
    {
        // A comma-delimited file whose second data row repeats the barcode of the first.
        var preview = Service.PreviewProducts(Csv("ean,descricao\n78912345,A\n78912345,B\n"));

        Assert.Equal((1, 1), (preview.ValidRows, preview.ErrorRows));
        // The duplicate's single error points back to the line where the barcode first appeared.
        Assert.Contains("linha 2", preview.Rows[1].Errors.Single());
    }

    [Fact]
    public void PackagePreviewNeedsBothBarcodesAndAPositiveQuantity()
    {
        // Tab-delimited. The second row lacks the package barcode and has quantity 0, giving two
        // errors.
        var preview = Service.PreviewProductPackages(Csv("codigo_barras\tcodigo_barras_embalagem\tquantidade\n7891234567895\t17891234567892\t12\n7891234567895\t\t0\n"));

        Assert.Equal((1, 1, 12m), (preview.ValidRows, preview.ErrorRows, preview.Rows[0].Data!.Quantity));
        Assert.Equal(2, preview.Rows[1].Errors.Count);
    }

    [Fact]
    public void GenericPreviewKeepsColumnsAndFlagsShortRows()
    {
        // The UTF-8 byte order mark does not end up in the first header name. The row "3" has
        // fewer fields than the headers and counts as an error.
        var preview = Service.Preview(Csv("\uFEFFa;b\n1;2\n3\n"));

        Assert.Equal(["a", "b"], preview.Headers);
        Assert.Equal("2", preview.Rows[0].Data!["b"]);
        Assert.Equal((1, 1), (preview.ValidRows, preview.ErrorRows));
    }
}
