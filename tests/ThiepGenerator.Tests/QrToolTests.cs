/*
 * Drives the tool pages under the QR Code tab: random codes exported to Excel, a single QR with
 * format checks and a colour, a folder check that decodes every image, and batch QR from Excel.
 * Controls are found by type or text inside the chosen inner page. Dialogs answers the file,
 * colour and message boxes. Results are read back with Files.Column and Files.Qr.
 */
using System.ComponentModel;

namespace ThiepGenerator.Tests;

[Collection("app")]
public class QrToolTests
{
    /// <summary>
    /// Each test instance has its own folder for saved and read images.
    /// </summary>
    private readonly string _folder = Files.NewFolder();

    // The QR Code tab's tool page named `tool`, shown
    private static TabPage Tool(MainForm main, string tool)
    {
        Ui.Select(main, "QR Code");
        // The inner TabControl is the first one found under the selected outer page.
        var inner = Ui.All<TabControl>(Ui.Tabs(main).SelectedTab).First();
        inner.SelectedTab = inner.TabPages.Cast<TabPage>().First(t => t.Text == tool);
        return inner.SelectedTab;
    }

    private string SaveQr(string text, string name)
    {
        var path = Path.Combine(_folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // This writes a real QR image, so the folder check has readable codes.
        using var qr = QrHelper.GenerateQR(text, 300, 2);
        qr.Save(path);
        return path;
    }

    [Fact]
    public void Random_codes_go_to_excel_unique_and_from_the_chosen_characters()
    {
        var path = Path.Combine(_folder, "ma.xlsx");
        Ui.Run(() =>
        {
            // The test does not assert Done, so the trailing error step is only tried if that
            // message comes up.
            using var dialogs = new Dialogs(Dialogs.File(path), Dialogs.Message("Đã xuất 50 mã!"), Dialogs.Message("Lỗi export Excel"));
            using var main = Ui.OpenMain();
            var page = Tool(main, "Tạo mã ngẫu nhiên hàng loạt");
            // Length 4, which the ^[0-9]{4}$ check below relies on.
            Ui.All<ComboBox>(page).Single().SelectedItem = 4;
            var kinds = Ui.All<CheckBox>(page).ToList();
            // Only the first kind stays ticked, and the assertion expects digits only.
            kinds[1].Checked = kinds[2].Checked = false;
            Ui.All<NumericUpDown>(page).Single().Value = 50;
            Ui.Find<Button>(page, "⬇  Xuất Excel").PerformClick();

            // The export finishes inside PerformClick, so the file can be read at once; row 1 is
            // the "Code" header.
            var codes = Files.Column(path, 1);
            Assert.Equal("Code", codes[0]);
            Assert.Equal(50, codes.Skip(1).Distinct().Count());
            Assert.All(codes.Skip(1), c => Assert.Matches("^[0-9]{4}$", c));
        });
    }

    [Fact]
    public void Random_codes_need_a_kind_of_character_and_enough_combinations()
    {
        Ui.Run(() =>
        {
            // Done asserted at the end shows that both messages appeared, in this order.
            using var dialogs = new Dialogs(Dialogs.Message("Vui lòng chọn ít nhất 1 loại ký tự!"), Dialogs.Message("Chỉ tạo được 100/150 mã"));
            using var main = Ui.OpenMain();
            var page = Tool(main, "Tạo mã ngẫu nhiên hàng loạt");
            var kinds = Ui.All<CheckBox>(page).ToList();
            kinds.ForEach(k => k.Checked = false);
            var export = Ui.Find<Button>(page, "⬇  Xuất Excel");
            export.PerformClick();

            kinds[0].Checked = true;
            // Digits only at length 2 give 10² = 100 combinations, fewer than the 150 asked for,
            // hence "Chỉ tạo được 100/150 mã".
            Ui.All<ComboBox>(page).Single().SelectedItem = 2;
            Ui.All<NumericUpDown>(page).Single().Value = 150;
            export.PerformClick();
            Assert.True(dialogs.Done);
        });
    }

    [Fact]
    public void One_qr_code_checks_urls_and_phone_numbers_and_saves_a_png()
    {
        var path = Path.Combine(_folder, "qr.png");
        Ui.Run(() =>
        {
            // The steps are: colour red, the save path, then the saved notice.
            using var dialogs = new Dialogs(Dialogs.Colour(Color.Red), Dialogs.File(path), Dialogs.Message("Đã lưu QR Code!"));
            using var main = Ui.OpenMain();
            var page = Tool(main, "Tạo QR Code");
            var input = Ui.All<TextBox>(page).Single();
            var create = Ui.Find<Button>(page, "TẠO QR CODE");
            var preview = Ui.All<PictureBox>(page).Single(p => p.BorderStyle == BorderStyle.FixedSingle);
            // The bold label in the input's container is the validation message.
            string Label() => Ui.All<Label>(input.Parent).Single(l => l.Font.Bold).Text;

            input.Text = "thiep";
            create.PerformClick();
            Assert.Equal("Vui lòng nhập đúng định dạng URL!", Label());
            // A failed check leaves the preview empty.
            Assert.Null(preview.Image);

            Ui.Find<Button>(page, "Số điện thoại").PerformClick();
            input.Text = "0123456789";
            create.PerformClick();
            Assert.Equal("Số điện thoại không hợp lệ!", Label());
            // "0123456789" is refused while "0912345678" passes, and the label goes back to its
            // prompt.
            input.Text = "0912345678";
            create.PerformClick();
            Assert.Equal("Nhập số điện thoại", Label());

            Ui.Find<Button>(page, "Website").PerformClick();
            input.Text = "https://thiep.example/moi";
            create.PerformClick();
            // The text-less button beside the input opens the colour dialog, which the first step
            // answers with red.
            Ui.All<Button>(page).Single(b => b.Text == "" && b.Parent == input.Parent).PerformClick();
            // This samples the 300 diagonal pixels of the preview: red must appear and black must
            // not.
            var diagonal = Enumerable.Range(0, 300).Select(i => ((Bitmap)preview.Image!).GetPixel(i, i).ToArgb()).ToList();
            Assert.Contains(Color.Red.ToArgb(), diagonal);
            Assert.DoesNotContain(Color.Black.ToArgb(), diagonal);
            // The click is expected to throw Win32Exception, yet the PNG must still exist and
            // decode to the URL.
            Assert.Throws<Win32Exception>(() => Ui.Find<Button>(page, "Tải về").PerformClick());
            Assert.Equal("https://thiep.example/moi", Files.Qr(path)?.Text);
        });
    }

    [Fact]
    public void Checking_a_folder_lists_unreadable_images_first_and_exports_the_results()
    {
        SaveQr("X1", "ok1.png");
        SaveQr("X2", Path.Combine("con", "ok2.png"));
        // The folder holds two readable QRs, one of them in a subfolder, and a blank image with no
        // code.
        File.Copy(Files.Image(100, 100), Path.Combine(_folder, "trang.png"));
        var excel = Path.Combine(Files.NewFolder(), "ketqua.xlsx");
        Ui.Run(() =>
        {
            using var dialogs = new Dialogs(Dialogs.File(_folder), Dialogs.File(excel), Dialogs.Message("Xuất Excel thành công!"), Dialogs.Message("Lỗi xuất Excel"));
            using var main = Ui.OpenMain();
            var page = Tool(main, "Check QR Code");
            Ui.Find<Button>(page, "📁  Chọn thư mục").PerformClick();
            Ui.Find<Button>(page, "📂 Đọc QR").PerformClick();

            var grid = Ui.All<DataGridView>(page).Single();
            // The unreadable image is listed first, then the two successes.
            Assert.Equal(new[] { "Lỗi", "Thành công", "Thành công" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Status"].Value));
            Assert.Equal("trang.png", grid.Rows[0].Cells["FileName"].Value);

            Ui.Find<Button>(page, "⬇ Xuất Excel").PerformClick();
            // Column 3 holds the decoded text: the header "QR", an empty cell for trang.png, then
            // X1 and X2.
            Assert.Equal(new[] { "", "QR", "X1", "X2" }, Files.Column(excel, 3).OrderBy(v => v));

            // "Đọc QR" clicked again while a folder of 50+ images is read (the reading lets clicks through): one list, once
            var blank = Files.Image(20, 20);
            // Fifty blank copies bring the folder to 53 images.
            for (int i = 0; i < 50; i++) File.Copy(blank, Path.Combine(_folder, $"trang{i:D2}.png"));
            var read = Ui.Find<Button>(page, "📂 Đọc QR");
            // BeginInvoke queues a second click that runs while the first read lets messages
            // through. The result must still be a single list of 53 with the button enabled again.
            page.BeginInvoke(new Action(read.PerformClick));
            read.PerformClick();
            Assert.Equal((53, true), (grid.Rows.Count, read.Enabled));
        });
    }

    [Fact]
    public void Batch_qr_from_excel_writes_one_png_per_code_and_counts_empty_codes_as_failures()
    {
        // The middle row has no code, so three rows should give 2 PNGs and 1 failure.
        var excel = Files.Excel(new[] { "Q1" }, new[] { "", "chỉ có cột" }, new[] { "Q3" });
        Ui.Run(() =>
        {
            // The first step is the refusal when no file is chosen. After that come the file, the
            // folder, and the summary answered No.
            using var dialogs = new Dialogs(Dialogs.Message("Vui lòng chọn file Excel!"), Dialogs.File(excel), Dialogs.File(_folder),
                Dialogs.Message("Đã tạo 2 QR Code!", DialogResult.No));
            using var main = Ui.OpenMain();
            var page = Tool(main, "Tạo QR hàng loạt");
            var create = Ui.Find<Button>(page, "TẠO QR CODE");
            create.PerformClick();
            Ui.Find<Button>(page, "Chọn file").PerformClick();
            Ui.Find<Button>(page, "Chọn thư mục").PerformClick();
            Ui.Call(Ui.All<PictureBox>(page).ElementAt(1), "OnClick", EventArgs.Empty);

            create.PerformClick();
            // Done plus an enabled button means the batch has finished.
            Ui.WaitFor(() => dialogs.Done && create.Enabled);

            Assert.Equal("✔ 2 thành công  |  ✘ 1 lỗi", Ui.All<Label>(page).Single(l => l.Text.StartsWith("✔")).Text);
            Assert.Equal(new[] { "Q1.png", "Q3.png" }, Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("Q3", Files.Qr(Path.Combine(_folder, "Q3.png"))?.Text);
        });
    }
}
