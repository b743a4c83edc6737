/*
 * Tests Excel import from the designer's btnExcel and from the list panel's Import Excel button.
 * With no user set, import opens LoginForm. With no points, HetTokenForm appears and the Liên hệ
 * tab is selected. Duplicate or invalid codes are refused, and a refused import leaves the window
 * enabled with no LoadingForm open. Dialogs supplies the workbook to each file picker and answers
 * the refusal messages.
 */
namespace ThiepGenerator.Tests;

[Collection("app")]
public class ImportTests(ServerFixture api)
{
    /// <summary>
    /// Each row is a code and two columns, matching cmbFieldCount 2.
    /// </summary>
    private static readonly string[][] ThreeRows = { new[] { "A01", "An", "Hà Nội" }, new[] { "A02", "Bình", "Huế" }, new[] { "A03", "Chi", "Huế" } };

    /// <summary>
    /// This answers the out-of-points form with OK, after which the tests expect the Liên hệ tab to
    /// be selected.
    /// </summary>
    private static Func<Form, bool> Contact => f => f is HetTokenForm && Dialogs.Close(f, DialogResult.OK);

    private static string Selected(MainForm main) => Ui.Tabs(main).SelectedTab.Text;

    private static DataGridView Grid(MainForm main) => Ui.Get<DataGridView>(Ui.Get<ThiepListPanel>(main, "_thiepListPanel"), "_grid");

    [Fact]
    public void Designer_import_asks_for_login_refuses_without_points_then_lists_the_rows()
    {
        var user = api.NewUser();
        var excel = Files.Excel(ThreeRows);
        Ui.Run(() =>
        {
            // IdUser 0 means no one is logged in, so the first click opens LoginForm. The first
            // step cancels it, and the tab stays on Tạo thiệp.
            SessionManager.IdUser = 0;
            using var dialogs = new Dialogs(f => f is LoginForm && Dialogs.Close(f, DialogResult.Cancel),
                Dialogs.File(excel), Contact, Dialogs.File(excel));
            using var main = Ui.OpenMain();
            Ui.Select(main, "Tạo thiệp");
            Ui.Get<ComboBox>(main, "cmbFieldCount").SelectedItem = 2;

            Ui.Click(main, "btnExcel");
            Assert.Equal("Tạo thiệp", Selected(main));

            // Logged in with 0 points, the file is picked and then HetTokenForm comes up.
            api.LogIn(user);
            Ui.Click(main, "btnExcel");
            Ui.WaitFor(() => Selected(main) == "Liên hệ");

            // Three points cover three rows, so the import switches to Xuất thiệp and lists every
            // row.
            api.SetPoints(user.Id, 3);
            Ui.Select(main, "Tạo thiệp");
            Ui.Click(main, "btnExcel");
            Ui.WaitFor(() => Selected(main) == "Xuất thiệp" && Grid(main).Rows.Count == 3);

            Assert.Equal(new[] { "A01", "An", "Hà Nội" }, Enumerable.Range(0, 3).Select(c => Grid(main).Rows[0].Cells[c].Value));
            Assert.Equal("3 dòng", Ui.Get<Label>(main, "lblExcelInfo").Text);
        });
    }

    /// <summary>
    /// "a01" against "A01" shows that duplicates are found regardless of case. "A 02" shows that a
    /// space makes a code invalid.
    /// </summary>
    [Theory]
    [InlineData("A01", "a01", "Trùng mã trong Excel")]
    [InlineData("A01", "A 02", "Mã QR không hợp lệ")]
    public void Designer_import_refuses_duplicate_codes_and_bad_characters(string first, string second, string refusal)
    {
        var user = api.NewUser(points: 5);
        var excel = Files.Excel(new[] { first, "An" }, new[] { second, "Bình" });
        Ui.Run(() =>
        {
            api.LogIn(user, 5);
            using var dialogs = new Dialogs(Dialogs.File(excel), Dialogs.Message(refusal));
            using var main = Ui.OpenMain();
            Ui.Select(main, "Tạo thiệp");
            Ui.Get<ComboBox>(main, "cmbFieldCount").SelectedItem = 1;
            Ui.Click(main, "btnExcel");
            Ui.WaitFor(() => dialogs.Done);
            Ui.Pump(300);
        });
        // Checked after Ui.Run: the refused import stored no card on the server.
        Assert.DoesNotContain("A01", api.Get($"api/thiep/getThiep?idUser={user.Id}"));
    }

    [Theory]
    [InlineData("Tạo thiệp")]
    [InlineData("Xuất thiệp")]
    public void Refused_imports_leave_the_main_window_usable(string tab)
    {
        var user = api.NewUser(points: 5);
        var excel = Files.Excel(new[] { "A01", "An" }, new[] { "A01", "Bình" });
        Ui.Run(() =>
        {
            api.LogIn(user, 5);
            using var main = Ui.OpenMain();
            Ui.Get<ComboBox>(main, "cmbFieldCount").SelectedItem = 1;
            Ui.Select(main, tab);
            // The designer uses btnExcel, while the export tab's panel has its own button, found
            // by its text.
            var import = tab == "Tạo thiệp" ? Ui.Get<Button>(main, "btnExcel") : Ui.Find<Button>(Ui.Get<ThiepListPanel>(main, "_thiepListPanel"), "Import Excel");
            // Five refused imports on the same window. Each pass needs a new Dialogs because the
            // steps are used up.
            for (int i = 0; i < 5; i++)
            {
                using var dialogs = new Dialogs(Dialogs.File(excel), Dialogs.Message("Trùng mã trong Excel"));
                import.PerformClick();
                Ui.WaitFor(() => dialogs.Done);
                Ui.Pump(200);
                Assert.True(main.Enabled);
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is LoadingForm);
            }
        });
    }

    [Fact]
    public void Export_tab_import_refuses_without_points_then_lists_the_rows()
    {
        var user = api.NewUser();
        var excel = Files.Excel(ThreeRows);
        Ui.Run(() =>
        {
            api.LogIn(user);
            // The first file pick is refused for lack of points; the second succeeds once points
            // are set.
            using var dialogs = new Dialogs(Dialogs.File(excel), Contact, Dialogs.File(excel));
            using var main = Ui.OpenMain();
            Ui.Select(main, "Tạo thiệp");
            Ui.Get<ComboBox>(main, "cmbFieldCount").SelectedItem = 2;
            Ui.Select(main, "Xuất thiệp");
            var import = Ui.Find<Button>(Ui.Get<ThiepListPanel>(main, "_thiepListPanel"), "Import Excel");

            import.PerformClick();
            Ui.WaitFor(() => Selected(main) == "Liên hệ");

            api.SetPoints(user.Id, 3);
            Ui.Select(main, "Xuất thiệp");
            import.PerformClick();
            Ui.WaitFor(() => Grid(main).Rows.Count == 3);
            // Row 2, cell 2 is A03's last column.
            Assert.Equal("Huế", Grid(main).Rows[2].Cells[2].Value);
        });
    }
}
