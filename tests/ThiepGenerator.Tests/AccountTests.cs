namespace ThiepGenerator.Tests;

[Collection("app")]
public class AccountTests(ServerFixture api)
{
    /// <summary>
    /// Matches only a form of type T, so a step meant for one dialog type gives false for any other
    /// form.
    /// </summary>
    private static Func<Form, bool> On<T>(Func<T, bool> step) where T : Form => f => f is T form && step(form);

    /// <summary>
    /// Always returns true, so it can end an &amp;&amp; chain that first checks the form's error
    /// label.
    /// </summary>
    private static bool Fill(Form form, string email, string password, string button)
    {
        Ui.Get<TextBox>(form, "txtEmail").Text = email;
        Ui.Get<TextBox>(form, "txtPassword").Text = password;
        Ui.Click(form, button);
        return true;
    }

    private static string Error(Form form) => Ui.Get<Label>(form, "lblError").Text;

    [Fact]
    public void Log_in_refuses_empty_fields_and_a_wrong_password_then_log_out()
    {
        // The session's Token after login must equal these 7 points.
        var user = api.NewUser(points: 7);
        Ui.Run(() =>
        {
            // SessionManager is static, so any earlier login is cleared and the main form opens
            // logged out.
            SessionManager.IdUser = 0;
            using var main = Ui.OpenMain();
            // One step per dialog: an empty email is refused, then a wrong password, then the
            // right one logs in.
            using var dialogs = new Dialogs(
                On<LoginForm>(f => Fill(f, "", "mk", "btnDangNhap")),
                On<LoginForm>(f => Error(f) == "Vui lòng nhập email và mật khẩu!" && Fill(f, user.Email, "sai", "btnDangNhap")),
                On<LoginForm>(f => Error(f) == "Email hoặc mật khẩu không đúng!" && Fill(f, user.Email, user.Password, "btnDangNhap")));
            Ui.Click(main, "_btnHeaderLogin");

            Assert.True(dialogs.Done);
            Assert.Equal((user.Id, 7, user.Email), (SessionManager.IdUser, SessionManager.Token, SessionManager.Username));
            Assert.Equal(user.Email, Ui.Get<Label>(main, "_lblHeaderEmail").Text);

            // Logging out uses the same header button and needs the confirmation answered Yes.
            using var logout = new Dialogs(Dialogs.Message("Bạn có chắc muốn đăng xuất?", DialogResult.Yes));
            Ui.Click(main, "_btnHeaderLogin");
            Assert.Equal(0, SessionManager.IdUser);
            Assert.Equal("Chưa đăng nhập", Ui.Get<Label>(main, "_lblHeaderEmail").Text);
        });
    }

    [Fact]
    public void Register_with_the_mailed_code_after_a_resend_and_its_wait()
    {
        // A fresh address per run, because the card server refuses an email that is already
        // verified.
        string email = $"moi{Guid.NewGuid():N}@mail.test";
        Ui.Run(() =>
        {
            SessionManager.IdUser = 0;
            using var main = Ui.OpenMain();
            using var dialogs = new Dialogs(
                On<LoginForm>(f => Fill(f, email, "matkhau", "btnDangKy")),
                On<OtpForm>(Resend),
                On<OtpForm>(f => Error(f) == "Đã gửi lại mã về " + email && Ui.Get<Button>(f, "btnGuiLai").Enabled && Resend(f)),
                On<OtpForm>(f => Error(f).StartsWith("Vui lòng chờ") && Confirm(f, api.MailedCode(email))),
                Dialogs.Message("Đăng ký thành công!"));
            Ui.Click(main, "_btnHeaderLogin");

            Assert.True(dialogs.Done);
            Assert.Equal(email, SessionManager.Username);
            Assert.Equal(email, Ui.Get<Label>(main, "_lblHeaderEmail").Text);
            // The server lets only verified users log in, so this proves the code was accepted.
            Assert.Contains("\"Success\":true", api.Post("api/thiep/login", $"{{\"email\":\"{email}\",\"password\":\"matkhau\"}}"));
        });
    }

    [Fact]
    public void Three_wrong_codes_delete_the_new_account()
    {
        string email = $"sai{Guid.NewGuid():N}@mail.test";
        Ui.Run(() =>
        {
            SessionManager.IdUser = 0;
            using var login = new LoginForm();
            using var dialogs = new Dialogs(
                On<LoginForm>(f => Fill(f, email, "matkhau", "btnDangKy")),
                On<OtpForm>(f => Confirm(f, "000000x")),
                On<OtpForm>(f => Error(f).EndsWith("(còn 2 lần)") && Confirm(f, "111111x")),
                On<OtpForm>(f => Error(f).EndsWith("(còn 1 lần)") && Confirm(f, "222222x")),
                Dialogs.Message("Nhập sai 3 lần"),
                On<LoginForm>(f => Dialogs.Close(f, DialogResult.Cancel)));
            Assert.Equal(DialogResult.Cancel, login.ShowDialog());

            Assert.True(dialogs.Done);
            Assert.Equal(0, SessionManager.IdUser);
            // sendOtp finds only a stored, unverified user, so this message shows the unverified
            // account was deleted.
            Assert.Contains("Email chưa đăng ký!", api.Post("api/thiep/sendOtp", $"{{\"email\":\"{email}\"}}"));
        });
    }

    private static bool Resend(Form otp)
    {
        Ui.Click(otp, "btnGuiLai");
        return true;
    }

    private static bool Confirm(Form otp, string code)
    {
        Ui.Get<TextBox>(otp, "txtOtp").Text = code;
        Ui.Click(otp, "btnXacNhan");
        return true;
    }
}
