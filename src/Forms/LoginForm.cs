/*
 * A fixed dialog with email and password fields, a red error label, and login and register
 * buttons. A successful login fills SessionManager and closes the form with DialogResult OK. A
 * successful registration opens OtpForm for the confirmation code, and the form closes with OK
 * only if OtpForm returns OK. Any failure keeps the form open and writes the server's message or a
 * default text into lblError. Callers read the result through DialogResult.
 */
namespace ThiepGenerator
{
    // Đăng nhập (api/thiep/login) hoặc đăng ký (api/thiep/register → mã xác nhận qua email → OtpForm)
    public class LoginForm : Form
    {
        private readonly TextBox txtEmail;
        private readonly TextBox txtPassword;
        private readonly Label lblError;
        private readonly Button btnDangNhap;
        private readonly Button btnDangKy;

        public LoginForm()
        {
            float scale;
            // Fonts are divided by DPI/120. At 96 DPI a 10 pt size becomes 12.5 pt.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;

            this.Text = "Đăng nhập";
            this.BackColor = Color.White;
            this.ClientSize = new Size(380, 360);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Segoe UI", 9f / scale);

            var lblTitle = new Label
            {
                Text = "Đăng Nhập",
                Location = new Point(0, 15),
                Size = new Size(380, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 16f / scale, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 60, 220)
            };
            var lblEmail = new Label { Text = "Email", Location = new Point(37, 70), AutoSize = true };
            txtEmail = new TextBox { Location = new Point(37, 94), Size = new Size(306, 30), Font = new Font("Segoe UI", 10f / scale), TabIndex = 0 };
            var lblPassword = new Label { Text = "Mật khẩu", Location = new Point(37, 134), AutoSize = true };
            txtPassword = new TextBox { Location = new Point(37, 158), Size = new Size(306, 30), Font = new Font("Segoe UI", 10f / scale), PasswordChar = '*', TabIndex = 1 };

            lblError = new Label
            {
                Location = new Point(20, 198),
                Size = new Size(340, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Red
            };

            btnDangNhap = new Button
            {
                Text = "Đăng nhập",
                Location = new Point(37, 244),
                Size = new Size(306, 38),
                BackColor = Color.FromArgb(100, 60, 220),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabIndex = 2
            };
            btnDangNhap.FlatAppearance.BorderSize = 0;
            btnDangNhap.Click += btnDangNhap_Click;

            btnDangKy = new Button
            {
                Text = "Đăng ký",
                Location = new Point(37, 292),
                Size = new Size(306, 38),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(100, 60, 220),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabIndex = 3
            };
            btnDangKy.Click += btnDangKy_Click;

            this.Controls.AddRange(new Control[] { lblTitle, lblEmail, txtEmail, lblPassword, txtPassword, lblError, btnDangNhap, btnDangKy });
            // Pressing Enter runs the login handler, not the register one.
            this.AcceptButton = btnDangNhap;
        }

        private bool ValidateInput()
        {
            // The email is checked after trimming, but the password is checked as typed. A
            // password of only spaces therefore passes.
            if (txtEmail.Text.Trim() != "" && txtPassword.Text != "") return true;
            lblError.Text = "Vui lòng nhập email và mật khẩu!";
            return false;
        }

        private async void btnDangNhap_Click(object? sender, EventArgs e)
        {
            if (!ValidateInput()) return;
            // The button stays disabled while the request is in flight, so repeated clicks cannot
            // send duplicate logins. The finally block enables it again on every path.
            btnDangNhap.Enabled = false;
            try
            {
                var result = await ApiClient.PostAsync<LoginResponse>(
                    "api/thiep/login", new { email = txtEmail.Text.Trim(), password = txtPassword.Text });

                if (result != null && result.Success)
                {
                    // Later server calls that send SessionManager.IdUser depend on these values
                    // being set before the form closes.
                    SessionManager.IdUser = result.IdUser;
                    SessionManager.Token = result.Token;
                    SessionManager.Username = result.Username;
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                    return;
                }
                // A missing or blank server message falls back to the default failure text.
                lblError.Text = !string.IsNullOrWhiteSpace(result?.Message) ? result!.Message : "Đăng nhập thất bại!";
            }
            catch (Exception)
            {
                // This covers a thrown request or unreadable JSON, including the 20 second
                // HttpClient timeout in ApiClient.
                lblError.Text = "Lỗi kết nối API!";
            }
            finally
            {
                btnDangNhap.Enabled = true;
            }
        }

        private async void btnDangKy_Click(object? sender, EventArgs e)
        {
            if (!ValidateInput()) return;
            btnDangKy.Enabled = false;
            try
            {
                string email = txtEmail.Text.Trim();
                // The same LoginResponse type is reused. Only IdUser is read from it here, to pass
                // on to OtpForm.
                var result = await ApiClient.PostAsync<LoginResponse>(
                    "api/thiep/register", new { email, password = txtPassword.Text });

                if (result != null && result.Success)
                {
                    // This handler does not write SessionManager itself. The login form closes
                    // only when OtpForm returns OK.
                    using var otp = new OtpForm(email, result.IdUser);
                    if (otp.ShowDialog(this) == DialogResult.OK)
                    {
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    }
                    // If the code dialog is cancelled, the login form stays open so the user can
                    // try again.
                    return;
                }
                lblError.Text = !string.IsNullOrWhiteSpace(result?.Message) ? result!.Message : "Đăng ký thất bại!";
            }
            catch (Exception)
            {
                lblError.Text = "Lỗi kết nối API!";
            }
            finally
            {
                btnDangKy.Enabled = true;
            }
        }
    }
}
