/*
 * Creates inputs for the program in fresh temporary folders: plain images and Excel sheets with a
 * header row. It also reads the program's output back, as one column of an xlsx, the text of a QR
 * code in an image, or whether a region of an image has strongly red pixels.
 */
using ClosedXML.Excel;
using ZXing;

namespace ThiepGenerator.Tests;

// Files a test makes for the program to open, and what it reads back from the program's output.
public static class Files
{
    public static string NewFolder()
    {
        // A GUID name keeps each call's folder apart from every other.
        var path = Path.Combine(Path.GetTempPath(), "thiep-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Image(int width, int height)
    {
        var path = Path.Combine(NewFolder(), $"nen_{width}x{height}.png");
        using var bmp = new Bitmap(width, height);
        // The image is one flat colour, and its size goes into the file name.
        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(255, 250, 235));
        bmp.Save(path);
        return path;
    }

    // First sheet: the header row, then `rows`
    public static string Excel(params string[][] rows)
    {
        var path = Path.Combine(NewFolder(), "dulieu.xlsx");
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("DuLieu");
        // Only A1 holds a header, and data starts at row 2. An empty array leaves its row blank.
        ws.Cell(1, 1).Value = "Mã QR";
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++)
                ws.Cell(r + 2, c + 1).Value = rows[r][c];
        wb.SaveAs(path);
        return path;
    }

    public static List<string> Column(string xlsx, int column)
    {
        using var wb = new XLWorkbook(xlsx);
        // RowsUsed skips blank rows. A used row whose cell in `column` is empty gives "".
        return wb.Worksheet(1).RowsUsed().Select(r => r.Cell(column).GetString()).ToList();
    }

    public static Result? Qr(string imagePath)
    {
        using var bmp = new Bitmap(imagePath);
        // TryHarder makes ZXing search more thoroughly; the result is null when no code is found.
        return new BarcodeReader { Options = { TryHarder = true } }.Decode(bmp);
    }

    // Share of pixels in the box around `centre` that are strongly red
    public static bool HasRed(string imagePath, PointF centre, int half = 40)
    {
        using var bmp = new Bitmap(imagePath);
        // The scan covers a box 6·half wide and 2·half tall around `centre`, and returns true at
        // the first strongly red pixel.
        for (int y = (int)centre.Y - half; y < centre.Y + half; y++)
            for (int x = (int)centre.X - half * 3; x < centre.X + half * 3; x++)
            {
                var p = bmp.GetPixel(x, y);
                if (p.R > 180 && p.G < 90 && p.B < 90) return true;
            }
        return false;
    }
}
