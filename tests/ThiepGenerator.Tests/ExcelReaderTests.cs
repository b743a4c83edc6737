/*
 * Checks ExcelReader.Read on a generated .xlsx and on a shipped .xls. The header row is dropped,
 * empty rows are skipped, and each row is padded with empty strings. The second argument is one
 * less than the row width expected: Read(path, 2) gives three cells per row.
 */
namespace ThiepGenerator.Tests;

public class ExcelReaderTests
{
    [Fact]
    public void Xlsx_rows_skip_the_header_and_empty_rows_and_short_rows_are_padded()
    {
        // The empty second row is skipped, "A02" alone is padded to three cells, and the row with
        // an empty code is kept.
        var path = Files.Excel(new[] { "A01", "An", "Hà Nội" }, new string[0], new[] { "A02" }, new[] { "", "Chỉ có cột" });

        var rows = ExcelReader.Read(path, 2);

        Assert.Equal(new[] { new[] { "A01", "An", "Hà Nội" }, new[] { "A02", "", "" }, new[] { "", "Chỉ có cột", "" } }, rows);
    }

    [Fact]
    public void Xls_rows_come_from_the_first_sheet_only()
    {
        // Code-page encodings are registered before reading the .xls.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        var rows = ExcelReader.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sample.xls"), 1);

        Assert.Equal(new[] { new[] { "A01", "Nguyễn Văn A" }, new[] { "A02", "Trần B" }, new[] { "", "Chỉ có cột" } }, rows);
    }
}
