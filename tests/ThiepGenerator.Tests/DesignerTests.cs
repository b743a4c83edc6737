using ClosedXML.Excel;
using ThiepGenerator.Properties;

namespace ThiepGenerator.Tests;

[Collection("app")]
public class DesignerTests(ServerFixture api)
{
    /// <summary>
    /// The caller must already have queued an image file, since btnBackground asks for one.
    /// </summary>
    private static MainForm OpenDesigner()
    {
        var main = Ui.OpenMain();
        Ui.Select(main, "Tạo thiệp");
        Ui.Click(main, "btnBackground");
        Assert.NotNull(Ui.Get<Image>(main, "_background"));
        return main;
    }

    private static List<TextLayer> Columns(MainForm main, int count)
    {
        // Returns _textLayers after the count is set, so callers fetch it again after each change
        // of count.
        Ui.Get<ComboBox>(main, "cmbFieldCount").SelectedItem = count;
        return Ui.Get<List<TextLayer>>(main, "_textLayers");
    }

    // A mouse click on a column's text in the preview, where the user sees it
    private static void ClickColumn(PreviewPanel preview, TextLayer layer, MouseButtons button)
    {
        // Maps an image point into the panel. With dest at (10,20) and scale 0.5, a layer at
        // (400,450) is clicked at (210,245).
        var (dest, scale) = ((Rectangle, float))Ui.Call(preview, "CalcDest")!;
        var e = new MouseEventArgs(button, 1, (int)(dest.X + layer.Position.X * scale), (int)(dest.Y + layer.Position.Y * scale), 0);
        // A right click goes through OnMouseClick; a left click is a down and an up at the same
        // point, so the column is selected without being dragged.
        Ui.Call(preview, button == MouseButtons.Right ? "OnMouseClick" : "OnMouseDown", e);
        if (button == MouseButtons.Left) Ui.Call(preview, "OnMouseUp", e);
    }

    private static Func<Form, bool> EditText(string title, string text) => f =>
    {
        if (f.Text != title) return false;
        // The edit dialog is matched by its title and must hold exactly one TextBox, or Single
        // throws.
        Ui.All<TextBox>(f).Single().Text = text;
        Ui.Find<Button>(f, "OK").PerformClick();
        return true;
    };

    [Fact]
    public void A_designed_card_comes_back_after_a_restart()
    {
        Ui.Run(() =>
        {
            PointF moved;
            using (var dialogs = new Dialogs(Dialogs.File(Files.Image(800, 600)), EditText("Xem trước Cột 2", "Xin chào")))
            using (var main = OpenDesigner())
            {
                var layers = Columns(main, 2);
                var control = Ui.Get<List<TextLayerControl>>(main, "_layerControls")[1];
                Ui.Get<NumericUpDown>(control, "nudSize").Value = 55;
                Ui.Get<CheckBox>(control, "chkBold").Checked = true;
                Ui.Get<ComboBox>(control, "cmbCase").SelectedIndex = 2;
                Ui.Get<TextBox>(control, "txtHex").Text = "#FF0000";
                Ui.Call(control, "txtHex_Leave", null, EventArgs.Empty);

                var preview = Ui.Get<PreviewPanel>(main, "preview");
                ClickColumn(preview, layers[1], MouseButtons.Right);
                Assert.Equal("Xin chào", layers[1].Text);
                var start = layers[1].Position;
                ClickColumn(preview, layers[1], MouseButtons.Left);
                // Shift+Right moves 10 and plain Up moves 1, so the column ends at (start.X + 10,
                // start.Y − 1).
                Ui.Call(preview, "OnKeyDown", new KeyEventArgs(Keys.Right | Keys.Shift));
                Ui.Call(preview, "OnKeyDown", new KeyEventArgs(Keys.Up));
                moved = layers[1].Position;
                Assert.Equal(new PointF(start.X + 10, start.Y - 1), moved);
                Assert.Equal((55f, FontStyle.Bold, 2, Color.Red.ToArgb()), (layers[1].FontSize, layers[1].FontStyle, layers[1].TextCase, layers[1].FontColor.ToArgb()));
                Ui.Pump(800);
                main.Close();
            }

            // Reload drops the in-memory settings, so the restored values can only come from what
            // was saved before the form closed.
            Settings.Default.Reload();
            api.UseServer();
            using var again = Ui.OpenMain();
            var restored = Ui.Get<List<TextLayer>>(again, "_textLayers");
            Assert.Equal(2, Ui.Get<ComboBox>(again, "cmbFieldCount").SelectedItem);
            Assert.Equal((moved, 55f, FontStyle.Bold, 2, Color.Red.ToArgb()),
                (restored[1].Position, restored[1].FontSize, restored[1].FontStyle, restored[1].TextCase, restored[1].FontColor.ToArgb()));
        });
    }

    [Fact]
    public void A_background_under_500px_is_refused_and_reset_puts_columns_and_qr_back()
    {
        Ui.Run(() =>
        {
            // The first image is 400 high, under the 500px minimum, and is refused; the 800x600
            // one is then accepted.
            using var dialogs = new Dialogs(Dialogs.File(Files.Image(600, 400)), Dialogs.Message("chiều cao tối thiểu 500px"),
                Dialogs.File(Files.Image(800, 600)), Dialogs.Message("Reset vị trí các cột", DialogResult.Yes));
            using var main = Ui.OpenMain();
            Ui.Select(main, "Tạo thiệp");
            Ui.Click(main, "btnBackground");
            Assert.Null(Ui.Get<Image>(main, "_background"));
            Ui.Click(main, "btnBackground");
            Assert.Equal(800, Ui.Get<Image>(main, "_background").Width);

            var layers = Columns(main, 2);
            var preview = Ui.Get<PreviewPanel>(main, "preview");
            // The last column selected, then fewer columns: the arrow keys no longer point at a column that is gone
            ClickColumn(preview, layers[1], MouseButtons.Left);
            layers = Columns(main, 1);
            var before = layers[0].Position;
            Ui.Call(preview, "OnKeyDown", new KeyEventArgs(Keys.Right));
            Assert.Equal(before, layers[0].Position);

            layers = Columns(main, 2);
            layers[0].Position = new PointF(7, 7);
            preview.QrPosition = new PointF(5, 5);
            Ui.Click(main, "btnRsPos");

            Assert.True(dialogs.Done);
            // After the reset the columns start at (100, 200) and are 120 apart vertically.
            Assert.Equal(new[] { new PointF(100, 200), new PointF(100, 320) }, layers.Select(l => l.Position));
            // QR size 260 placed 20 from the right and top: 800 − 260 − 20 = 520.
            Assert.Equal((new PointF(800 - 260 - 20, 20), 260), (preview.QrPosition, preview.QrSize));
        });
    }

    [Fact]
    public void Qr_switch_size_content_and_style_reach_the_preview()
    {
        Ui.Run(() =>
        {
            using var main = Ui.OpenMain();
            Ui.Select(main, "Tạo thiệp");
            var preview = Ui.Get<PreviewPanel>(main, "preview");
            var showQr = Ui.Get<CheckBox>(main, "chkShowQr");
            showQr.Checked = true;
            Ui.Get<TextBox>(main, "txtNoiDung").Text = "MA-01";
            Ui.Get<NumericUpDown>(main, "nudQrSize").Value = 300;
            Ui.Get<ComboBox>(main, "cmbQrStyle").SelectedIndex = 1;

            Assert.True(Ui.Get<NumericUpDown>(main, "nudQrSize").Visible);
            // The track bar follows the numeric box.
            Assert.Equal(300, Ui.Get<TrackBar>(main, "trkQrSize").Value);
            Assert.Equal(("MA-01", 300, true), (Ui.Get<string>(preview, "_qrLabel"), preview.QrSize, preview.ShowQrText));
            Assert.NotNull(Ui.Get<Bitmap>(preview, "_qrBitmap"));

            showQr.Checked = false;
            Assert.Null(Ui.Get<Bitmap>(preview, "_qrBitmap"));
            Assert.False(Ui.Get<NumericUpDown>(main, "nudQrSize").Visible);
        });
    }

    [Fact]
    public void An_added_font_is_offered_to_every_column()
    {
        Ui.Run(() =>
        {
            // Needs this DejaVu font file to exist on the machine running the tests.
            using var dialogs = new Dialogs(Dialogs.File("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));
            using var main = Ui.OpenMain();
            Ui.Select(main, "Tạo thiệp");
            Columns(main, 2);
            Ui.Click(main, "btnAddFont");

            Assert.True(File.Exists(Ui.Get<Dictionary<string, string>>(main, "_fontNameToPath")["DejaVuSans"]));
            foreach (var control in Ui.Get<List<TextLayerControl>>(main, "_layerControls"))
                Assert.Contains("DejaVuSans", Ui.Get<ComboBox>(control, "cmbFont").Items.Cast<string>());
        });
    }

    [Fact]
    public void Xuat_thiep_writes_one_card_jpg_with_the_designed_layout()
    {
        string folder = Files.NewFolder();
        Ui.Run(() =>
        {
            using var dialogs = new Dialogs(Dialogs.File(Files.Image(800, 600)), Dialogs.File(folder),
                EditText("Xem trước Cột 1", "Xin chào"), Dialogs.Message("Lỗi tạo thiệp xem trước"));
            using var main = OpenDesigner();
            Ui.Call(Ui.Get<ThiepListPanel>(main, "_thiepListPanel"), "BtnFolder_Click", null, EventArgs.Empty);
            var layer = Columns(main, 1)[0];
            layer.Position = new PointF(400, 450);
            layer.FontColor = Color.Red;
            ClickColumn(Ui.Get<PreviewPanel>(main, "preview"), layer, MouseButtons.Right);
            Ui.Get<CheckBox>(main, "chkShowQr").Checked = true;
            Ui.Get<TextBox>(main, "txtNoiDung").Text = "THIEP-01";
            Ui.Get<NumericUpDown>(main, "nudQrSize").Value = 200;
            var qrPos = Ui.Get<PreviewPanel>(main, "preview").QrPosition;

            Ui.Click(main, "btnPreviewThiep");
            // Waits until the button shows its idle text again, which marks the end of the export.
            Ui.WaitFor(() => Ui.Get<Button>(main, "btnPreviewThiep").Text == "XUẤT THIỆP");

            var card = Directory.GetFiles(folder, "*.jpg").Single();
            var qr = Files.Qr(card);
            Assert.Equal("THIEP-01", qr?.Text);
            // With QR size 200, every finder point must fall between qrPos.X and qrPos.X + 200.
            Assert.All(qr!.ResultPoints, p => Assert.InRange(p.X, qrPos.X, qrPos.X + 200));
            Assert.True(Files.HasRed(card, layer.Position));
            // (400, 150) is far from the text at (400, 450), so red here would mean the column was
            // drawn in the wrong place.
            Assert.False(Files.HasRed(card, new PointF(400, 150)));
            Assert.Contains(api.Server.Logs, l => l.StartsWith("api/thiep/logTaoThiepThuCong"));
        });
    }

    [Fact]
    public void The_excel_template_downloads_with_its_header_row()
    {
        string path = Path.Combine(Files.NewFolder(), "excel-mau.xlsx");
        Ui.Run(() =>
        {
            using var dialogs = new Dialogs(Dialogs.File(path), Dialogs.Message("Tải file mẫu thành công!"), Dialogs.Message("Không thể mở file"));
            using var main = Ui.OpenMain();
            Ui.Select(main, "Tạo thiệp");
            Ui.Click(main, "btnExcelMau");

            using var wb = new XLWorkbook(path);
            Assert.Equal(new[] { "Mã QR", "Cột 1", "Cột 2", "Cột 3", "Cột 4", "Cột 5" }, wb.Worksheet(1).Row(1).CellsUsed().Select(c => c.GetString()));
        });
    }

    [Fact]
    public void Batch_from_data_writes_one_card_per_row_named_by_its_code()
    {
        string folder = Files.NewFolder();
        Ui.Run(() =>
        {
            using var dialogs = new Dialogs(Dialogs.File(Files.Image(800, 600)), Dialogs.Message("Đã tạo 2 thiệp!", DialogResult.No));
            using var main = OpenDesigner();
            Columns(main, 1);
            Ui.Get<CheckBox>(main, "chkShowQr").Checked = true;
            Ui.Set(main, "_outputFolder", folder);
            // The first value of each row is the QR content and the file name; the rest fill the
            // columns.
            Ui.Set(main, "_excelData", new List<string[]> { new[] { "A01", "An" }, new[] { "A02", "Bình" } });

            Ui.Call(main, "btnGenerate_Click", null, EventArgs.Empty);
            Ui.WaitFor(() => dialogs.Done);

            Assert.Equal(new[] { "A01.jpg", "A02.jpg" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("A02", Files.Qr(Path.Combine(folder, "A02.jpg"))?.Text);
        });
    }
}
