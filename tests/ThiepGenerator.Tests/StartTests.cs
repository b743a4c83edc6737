/*
 * Checks how the main window starts up by running each test on the shared UI thread from Ui and by
 * pointing the program at a server from ServerFixture. One test covers the case with no network,
 * one checks the update prompt, one reads the server address from the config file, and the others
 * check the web tabs and tab logging. Tests that point the program elsewhere switch it back to the
 * shared server in finally, so later tests in the "app" collection still reach it.
 */
using CardApi;
using Microsoft.Web.WebView2.WinForms;

namespace ThiepGenerator.Tests;

[Collection("app")]
public class StartTests(ServerFixture api)
{
    [Fact]
    public void Main_window_opens_with_six_tabs_and_login_header_and_says_when_there_is_no_network()
    {
        // Points the program at a loopback port from FreePort so that its first call fails and the
        // no-network message is expected.
        ServerFixture.PointAt($"http://127.0.0.1:{ServerFixture.FreePort()}/");
        try
        {
            Ui.Run(() =>
            {
                // The dialog handler is disposed before the finally runs, and Done is awaited
                // before any asserts, so a missing message fails with WaitFor's timeout.
                using var dialogs = new Dialogs(Dialogs.Message("Không có kết nối mạng!"));
                using var main = Ui.OpenMain();
                Ui.WaitFor(() => dialogs.Done);

                Assert.Equal(new[] { "Trang chủ", "Hướng dẫn", "Tạo thiệp", "Xuất thiệp", "Liên hệ", "QR Code" },
                    Ui.Tabs(main).TabPages.Cast<TabPage>().Select(t => t.Text));
                Assert.Equal("Chưa đăng nhập", Ui.Get<Label>(main, "_lblHeaderEmail").Text);
                Assert.Equal("Đăng nhập", Ui.Get<Button>(main, "_btnHeaderLogin").Text);
            });
        }
        finally { api.UseServer(); }
    }

    [Fact]
    public void The_programs_config_file_loads_with_its_server_address()
    {
        // Opens the .config file that sits next to the program's assembly, not the test host's own
        // config.
        var map = new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = typeof(MainForm).Assembly.Location + ".config" };
        var config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);
        var settings = (System.Configuration.ClientSettingsSection)config.GetSection("applicationSettings/ThiepGenerator.Properties.Settings");

        // ValueXml holds the setting's stored value, and the check passes only if it parses as an
        // absolute URI.
        Assert.True(Uri.TryCreate(settings.Settings.Get("ApiUrl").Value.ValueXml.InnerText, UriKind.Absolute, out _));
    }

    [Theory]
    [InlineData("2.3", "2.3", "update")]
    [InlineData("2.3", "2.2", "link")]
    [InlineData("2.2", "2.2", "none")]
    public void Version_check_forces_an_update_offers_a_link_or_stays_quiet(string latest, string minimum, string expected)
    {
        ServerFixture.PointAt(ServerFixture.Start(out CardServer server, latest, minimum));
        try
        {
            Ui.Run(() =>
            {
                bool updateShown = false;
                // The update form is closed only when it is an UpdateForm whose text names version
                // 2.3, and updateShown stays false for any other form or text.
                using var dialogs = new Dialogs(f => f is UpdateForm && (updateShown = Dialogs.Text(f).Contains("phiên bản mới 2.3")) && Dialogs.Close(f, DialogResult.Cancel));
                using var main = new MainForm();
                // When the server answers before the version check's awaits, the forced update runs to its end inside
                // Shown and closes the window, and the program's next Shown handler then fails on the closed window
                try { main.Show(); }
                catch (InvalidOperationException) when (expected == "update" && main.IsDisposed && updateShown) { }
                var link = Ui.Get<LinkLabel>(main, "_lnkUpdateVersion");
                // Each case waits for its own end state: a disposed window, a visible link, or,
                // for "none", proof that the server got the version request.
                Ui.WaitFor(() => expected == "update" ? main.IsDisposed : expected == "link" ? link.Visible : server.Requests.Contains("api/thiep/checkVersion"));
                // In the "none" case the request may have arrived while its response is still
                // being handled, so extra pumping lets a late link appear before it is asserted
                // hidden.
                Ui.Pump(300);

                Assert.Equal(expected == "update", updateShown);
                // The forced update can either dispose the window or just hide it, so both count.
                Assert.Equal(expected == "update", main.IsDisposed || !main.Visible);
                if (expected == "link") Assert.Equal("Đã có phiên bản mới 2.3", link.Text);
                if (expected == "none") Assert.False(link.Visible);
            });
        }
        finally { server.Stop(); api.UseServer(); }
    }

    [Fact]
    public void Web_tabs_show_their_pages_and_the_home_button_opens_the_designer()
    {
        Ui.Run(() =>
        {
            using var main = Ui.OpenMain();
            var tabs = Ui.Tabs(main);
            // Expects exactly one WebView2 on the tab with a Source already set.
            string Page(int index) => Ui.All<WebView2>(tabs.TabPages[index]).Single().Source!.ToString();

            Assert.Equal("https://vendor.example/home.aspx", Page(0));
            Assert.Equal("https://vendor.example/guide.aspx", Page(1));
            Assert.Equal("https://vendor.example/contact.aspx", Page(4));
            Assert.Equal("https://shortlink.example/rutgonlink.aspx", Page(5));

            // Raises OnClick through reflection on the first home-tab picture that has an image,
            // which runs the program's click handlers without a real mouse event.
            Ui.Call(Ui.All<PictureBox>(tabs.TabPages[0]).First(p => p.Image != null), "OnClick", EventArgs.Empty);
            Assert.Equal("Tạo thiệp", tabs.SelectedTab.Text);
        });
    }

    [Fact]
    public void Tab_changes_reach_the_server_log()
    {
        Ui.Run(() =>
        {
            using var main = Ui.OpenMain();
            Ui.Select(main, "QR Code");
            // Takes the first TabControl nested inside the QR Code tab, and index 2 picks its
            // third page.
            var inner = Ui.All<TabControl>(Ui.Tabs(main).SelectedTab).First();
            inner.SelectedIndex = 2;
            Ui.WaitFor(() => api.Server.Logs.Any(l => l.Contains("Chuyển sang Tab: Check QR Code")));
            Assert.Contains(api.Server.Logs, l => l.Contains("Chuyển qua Tab: QR Code"));
        });
    }
}
