using System.Text.Json;

namespace ThiepGenerator.Tests;

[Collection("app")]
public class ExportListTests(ServerFixture api)
{
    /// <summary>
    /// Each test instance gets its own new folder for output, so file assertions see only what that
    /// test wrote.
    /// </summary>
    private readonly string _folder = Files.NewFolder();

    // A logged-in user whose imported cards are `rows` (Mã, Cột 1), with `points` left
    private long UserWithCards(int points, params string[][] rows)
    {
        // The user starts with one point per row before the batch insert. SetPoints then replaces
        // that with `points`, which is the balance the panel is expected to show.
        var user = api.NewUser(points: rows.Length);
        api.Post("api/thiep/insertThiepBatch", JsonSerializer.Serialize(new { idUser = user.Id, rows = rows.Select(r => new { MaQR = r[0], Cot1 = r[1] }) }));
        api.SetPoints(user.Id, points);
        // LogIn only fills the session fields; `points` is the session's cached count and is kept
        // equal to the server's value.
        api.LogIn(user, points);
        return user.Id;
    }

    // The designer with a background (or none) and one column, then the Xuất thiệp tab with its list loaded
    private ThiepListPanel OpenList(MainForm main, bool background, int groupBy = 0)
    {
        Ui.Select(main, "Tạo thiệp");
        if (background) Ui.Click(main, "btnBackground");
        // One text column, matching the Cot1 the cards were stored with.
        Ui.Get<ComboBox>(main, "cmbFieldCount").SelectedItem = 1;
        Ui.Get<CheckBox>(main, "chkShowQr").Checked = true;
        Ui.Get<ComboBox>(main, "cmbGroupBy").SelectedIndex = groupBy;
        var panel = Ui.Get<ThiepListPanel>(main, "_thiepListPanel");
        // With background: true, the btnBackground click uses up the first File step (an image),
        // so this folder dialog takes the next one. Each test's Dialogs list follows that order.
        Ui.Call(panel, "BtnFolder_Click", null, EventArgs.Empty);
        Ui.Select(main, "Xuất thiệp");
        Ui.WaitFor(() => Grid(panel).Rows.Count > 0 && !Ui.Get<Label>(panel, "_lblMessage").Visible);
        return panel;
    }

    private static DataGridView Grid(ThiepListPanel panel) => Ui.Get<DataGridView>(panel, "_grid");

    /// <summary>
    /// The private click handler is called with the column index looked up by name, as a click on
    /// that button cell would be.
    /// </summary>
    private static void ClickCell(ThiepListPanel panel, string column, int row) =>
        Ui.Call(panel, "Grid_CellClick", Grid(panel), new DataGridViewCellEventArgs(Grid(panel).Columns[column].Index, row));

    private static string Points(ThiepListPanel panel) => Ui.Get<Label>(panel, "_lblPoint").Text;

    /// <summary>
    /// This is raw JSON, and the tests match substrings of it, so field order and spacing matter.
    /// </summary>
    private string Cards(long idUser) => api.Get($"api/thiep/getThiep?idUser={idUser}");

    [Fact]
    public void Export_one_row_writes_its_jpg_spends_a_point_and_marks_it_done()
    {
        long id = UserWithCards(2, new[] { "A01", "An" }, new[] { "A02", "Bình" });
        Ui.Run(() =>
        {
            // The steps are, in order: the background image, the output folder, and the success
            // message answered No.
            using var dialogs = new Dialogs(Dialogs.File(Files.Image(800, 600)), Dialogs.File(_folder), Dialogs.Message("Đã tạo thiệp!", DialogResult.No));
            using var main = Ui.OpenMain();
            var panel = OpenList(main, background: true);
            // UserWithCards set 2 points; one export should leave 1.
            Assert.Equal("2", Points(panel));

            ClickCell(panel, "BtnTao", 0);
            Ui.WaitFor(() => dialogs.Done);

            // The JPG is named after the code, and its QR decodes back to A01.
            Assert.Equal("A01", Files.Qr(Path.Combine(_folder, "A01.jpg"))?.Text);
            Assert.Equal(("1", "✅ Đã xuất"), (Points(panel), Grid(panel).Rows[0].Cells["Status"].Value));
            // TrangThai 1 on the server marks the card as exported; the unused columns are stored
            // as empty strings.
            Assert.Contains("\"MaQR\":\"A01\",\"Cot1\":\"An\",\"Cot2\":\"\",\"Cot3\":\"\",\"Cot4\":\"\",\"Cot5\":\"\",\"TrangThai\":1", Cards(id));

            // After the server's balance changes, the refresh button must show the new value, 9,
            // instead of the local count.
            api.SetPoints(id, 9);
            Ui.Find<Button>(panel, "🔄").PerformClick();
            Ui.WaitFor(() => Points(panel) == "9");
        });
    }

    [Fact]
    public void Export_one_without_a_template_offers_the_designer()
    {
        UserWithCards(1, new[] { "A01", "An" });
        Ui.Run(() =>
        {
            // No background is chosen, so the first step answers the folder dialog. The export
            // then brings up ConfigForm, which is answered OK. The designer tab ends up selected
            // and no file is written.
            using var dialogs = new Dialogs(Dialogs.File(_folder), f => f is ConfigForm && Dialogs.Close(f, DialogResult.OK));
            using var main = Ui.OpenMain();
            var panel = OpenList(main, background: false);

            ClickCell(panel, "BtnTao", 0);
            Ui.WaitFor(() => Ui.Tabs(main).SelectedTab.Text == "Tạo thiệp");
            Assert.Empty(Directory.GetFiles(_folder));
        });
    }

    [Fact]
    public void An_empty_code_is_marked_as_an_error_and_duplicate_file_names_are_asked_about()
    {
        // The first row has an empty code. The other two share Cột 1 "Trùng", so they collide once
        // file names come from that column instead of the code.
        long id = UserWithCards(5, new[] { "", "An" }, new[] { "B01", "Trùng" }, new[] { "B02", "Trùng" });
        Ui.Run(() =>
        {
            using var dialogs = new Dialogs(Dialogs.File(Files.Image(800, 600)), Dialogs.File(_folder), Dialogs.Message("bị trống cột Mã"),
                Dialogs.Message("Bạn có chắc muốn tạo toàn bộ?", DialogResult.Yes), Dialogs.Message("tên file bị trùng nhau", DialogResult.No));
            using var main = Ui.OpenMain();
            var panel = OpenList(main, background: true);

            ClickCell(panel, "BtnTao", 0);
            // Seen records each dialog when it appears. Pump then gives the grid time to update
            // after the message closes.
            Ui.WaitFor(() => dialogs.Seen.Any(s => s.Contains("bị trống cột Mã")));
            Ui.Pump(200);
            Assert.Equal("❌ Lỗi", Grid(panel).Rows[0].Cells["Status"].Value);
            // TrangThai -1 is the error state kept on the server.
            Assert.Contains("\"TrangThai\":-1", Cards(id));

            // Unticking _chkUseMa and choosing Cột 1 as the name makes B01 and B02 both produce a
            // file named "Trùng".
            Ui.Get<CheckBox>(panel, "_chkUseMa").Checked = false;
            Ui.Get<ComboBox>(panel, "_cmbName1").SelectedIndex = 1;
            Ui.Find<Button>(panel, "Xuất thiệp toàn bộ").PerformClick();
            Ui.WaitFor(() => dialogs.Done);
            Ui.Pump(300);
            // Answering No to the duplicate-name question stops the whole export, so nothing is
            // written in any subfolder.
            Assert.Empty(Directory.GetFiles(_folder, "*", SearchOption.AllDirectories));
        });
    }

    [Fact]
    public void Export_all_needs_enough_points_then_groups_by_column_and_names_files_from_columns()
    {
        // There are three cards but only two points, so the first Export all is refused with Không
        // đủ điểm. At 4 points the second run succeeds, and 4 − 3 leaves 1.
        long id = UserWithCards(2, new[] { "C01", "Huế" }, new[] { "C02", "Huế" }, new[] { "C03", "Hà Nội" });
        Ui.Run(() =>
        {
            using var dialogs = new Dialogs(Dialogs.File(Files.Image(800, 600)), Dialogs.File(_folder),
                Dialogs.Message("Bạn có chắc muốn tạo toàn bộ?", DialogResult.Yes), Dialogs.Message("Không đủ điểm"),
                Dialogs.Message("Bạn có chắc muốn tạo toàn bộ?", DialogResult.Yes), Dialogs.Message("Hoàn thành!", DialogResult.No));
            using var main = Ui.OpenMain();
            // groupBy 1 makes one subfolder per Cột 1 value. With _chkUseMa left on and Cột 1 as
            // the name, each file is code_value, as in C01_Huế.jpg.
            var panel = OpenList(main, background: true, groupBy: 1);
            Ui.Get<ComboBox>(panel, "_cmbName1").SelectedIndex = 1;
            var all = Ui.Find<Button>(panel, "Xuất thiệp toàn bộ");

            all.PerformClick();
            Ui.WaitFor(() => dialogs.Seen.Any(s => s.Contains("Không đủ điểm")));
            api.SetPoints(id, 4);
            // Pumping lets the refusal finish before the second click.
            Ui.Pump(300);
            all.PerformClick();
            Ui.WaitFor(() => dialogs.Done);

            // Each path is cut after the folder and its separator, then sorted ordinally. Huế
            // sorts before Hà Nội because 'u' is below 'à' as a character code.
            Assert.Equal(new[] { "Huế/C01_Huế.jpg", "Huế/C02_Huế.jpg", "Hà Nội/C03_Hà Nội.jpg" },
                Directory.GetFiles(_folder, "*.jpg", SearchOption.AllDirectories).Select(f => f.Substring(_folder.Length + 1)).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Equal("1", Points(panel));
        });
    }

    [Fact]
    public void Delete_one_row_then_reset_all()
    {
        // Zero points is enough here: delete and reset are tested without any export.
        long id = UserWithCards(0, new[] { "D01", "An" }, new[] { "D02", "Bình" }, new[] { "D03", "Chi" });
        Ui.Run(() =>
        {
            // The two delete confirmations are for D02 and for the row loaded from file. Reset
            // asks twice before its closing notice.
            using var dialogs = new Dialogs(Dialogs.File(_folder), Dialogs.Message("Bạn có chắc muốn xóa thiệp này?", DialogResult.Yes),
                Dialogs.Message("Bạn có chắc muốn xóa thiệp này?", DialogResult.Yes), Dialogs.Message("Xác nhận lần 1", DialogResult.Yes), Dialogs.Message("Xác nhận lần 2", DialogResult.Yes), Dialogs.Message("Đã xoá toàn bộ thiệp!"));
            using var main = Ui.OpenMain();
            var panel = OpenList(main, background: false);

            // Row 1 is D02; D01 and D03 must stay on the server.
            ClickCell(panel, "BtnXoa", 1);
            Ui.WaitFor(() => Grid(panel).Rows.Count == 2);
            Assert.DoesNotContain("D02", Cards(id));
            Assert.Contains("D03", Cards(id));

            // Rows loaded from a file after the server's list have no server record: deleting one leaves the server's cards alone
            panel.Load(new List<string[]> { new[] { "N01", "Mới" } }, null, PointF.Empty, 260, new List<TextLayer>(), _folder, null, false);
            // The server still holding D01 afterwards shows that this delete did not remove a
            // server card.
            ClickCell(panel, "BtnXoa", 0);
            Ui.Pump(300);
            Assert.Contains("D01", Cards(id));

            Ui.Find<Button>(panel, "Reset dữ liệu").PerformClick();
            // The grid empties only after both confirmations, and every D0 card is then gone from
            // the server.
            Ui.WaitFor(() => Grid(panel).Rows.Count == 0 && dialogs.Done);
            Assert.DoesNotContain("D0", Cards(id));
        });
    }
}
