/*
 * Builds the email-confirmation dialog entirely in code and handles both of its server calls. The
 * constructor keeps the email and user id, then creates and positions every control. "Gửi lại mã"
 * posts to sendOtp, with a 60-second cooldown tracked in _lastGuiMa. "Xác nhận" posts the typed
 * code to verifyOtp; on success it fills SessionManager and closes with DialogResult.OK. After
 * three unsuccessful replies it posts to deleteUser and closes with Cancel. The paint and region
 * helpers give the code box and buttons rounded outlines.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ThiepGenerator
{
    public partial class OtpForm : Form
    {
        private readonly string _email;
        private readonly long _idUser;
        /// <summary>
        /// Counts unsuccessful verifyOtp replies for this dialog instance; exceptions never
        /// increment it.
        /// </summary>
        private int _soLanSai = 0;
        /// <summary>
        /// DateTime.MinValue makes the first resend click always pass the 60-second check, because
        /// the elapsed time is enormous.
        /// </summary>
        private DateTime _lastGuiMa = DateTime.MinValue;

        public OtpForm(string email, long idUser)
        {
            _email = email;
            _idUser = idUser;
            // All controls are built by InitializeOtpComponent, so the layout and event wiring
            // live there rather than in the designer method.
            InitializeOtpComponent();
        }

        private void InitializeOtpComponent()
        {
            // ===== SCALE THEO DPI =====
            float scale;
            // DpiX is divided by 120, the same DPI used in AutoScaleDimensions. At 96 DPI the
            // scale is 0.8, so a 9f font becomes 9 / 0.8 = 11.25pt; at 120 DPI the scale is 1 and
            // sizes stay as written.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;

            // ===== FORM =====
            this.Text = "Xác nhận email";
            this.BackColor = Color.White;
            this.ClientSize = new Size(380, 320);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Every font below is divided by the same scale, so all text is resized consistently
            // with the form font.
            this.Font = new Font("Segoe UI", 9f / scale);

            // ===== TIEU DE =====
            var lblTitle = new Label
            {
                Text = "Xác Nhận Email",
                Location = new Point(0, 15),
                Size = new Size(380, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 16f / scale, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 60, 220)
            };

            // ===== THONG BAO =====
            var lblInfo = new Label
            {
                Text = "Vui lòng kiểm tra email để lấy mã xác nhận.",
                Location = new Point(37, 62),
                Size = new Size(306, 42),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9f / scale),
                ForeColor = Color.Green
            };

            // ===== LABEL MA =====
            var lblMa = new Label
            {
                Text = "Mã xác nhận",
                Location = new Point(37, 112),
                AutoSize = true,
                Font = new Font("Segoe UI", 9f / scale)
            };
            // A red asterisk placed just right of the "Mã xác nhận" label at the same height.
            var lblDotMa = new Label
            {
                Text = "*",
                Location = new Point(126, 112),
                AutoSize = true,
                ForeColor = Color.Red,
                Font = new Font("Segoe UI", 9f / scale)
            };

            // ===== BO VIEN TXT MA =====
            var pnlMa = new Panel
            {
                Location = new Point(37, 137),
                Size = new Size(175, 36),
                Padding = new Padding(10, 6, 10, 6),
                BackColor = Color.White
            };
            // The text box inside has no border, so this handler draws the visible rounded frame
            // around it.
            pnlMa.Paint += RoundedPanel_Paint;

            // PasswordChar hides the typed code. Dock Fill inside the panel's 10/6 padding keeps
            // the text inset from the painted border.
            txtOtp = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10f / scale),
                PasswordChar = '*',
                TabIndex = 0
            };
            pnlMa.Controls.Add(txtOtp);

            // ===== NUT GUI LAI - BEN PHAI TXT MA =====
            btnGuiLai = new Button
            {
                Text = "Gửi lại mã",
                Location = new Point(220, 137),
                Size = new Size(123, 36),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(100, 60, 220),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabIndex = 1
            };
            btnGuiLai.Click += btnGuiLai_Click;

            // ===== LABEL LOI =====
            lblError = new Label
            {
                Location = new Point(20, 184),
                Size = new Size(340, 24),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Red,
                Font = new Font("Segoe UI", 9f / scale)
            };

            // ===== NUT XAC NHAN =====
            btnXacNhan = new Button
            {
                Text = "Xác nhận",
                Location = new Point(37, 220),
                Size = new Size(306, 38),
                BackColor = Color.FromArgb(100, 60, 220),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabIndex = 2
            };
            // The rounded shape comes from the Region set by RoundButton below, so the flat border
            // is removed to avoid clipped edge lines.
            btnXacNhan.FlatAppearance.BorderSize = 0;
            btnXacNhan.Click += btnXacNhan_Click;

            // ===== NUT QUAY LAI =====
            btnBack = new Button
            {
                Text = "Quay lại",
                Location = new Point(37, 268),
                Size = new Size(306, 38),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(100, 60, 220),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabIndex = 3
            };
            // Closes without setting DialogResult, unlike the success and three-failure paths.
            btnBack.Click += (s, e) => { this.Close(); };

            this.Controls.Add(lblTitle);
            this.Controls.Add(lblInfo);
            this.Controls.Add(lblMa);
            this.Controls.Add(lblDotMa);
            this.Controls.Add(pnlMa);
            this.Controls.Add(btnGuiLai);
            this.Controls.Add(lblError);
            this.Controls.Add(btnXacNhan);
            this.Controls.Add(btnBack);

            // ===== STYLE 2 NUT OUTLINE =====
            StyleOutlineButton(btnGuiLai);
            // RoundButton reads the button's current Width and Height. It must run after Size is
            // set, and the region will not follow any later resize.
            RoundButton(btnXacNhan, 8);
            StyleOutlineButton(btnBack);

            // Pressing Enter anywhere in the form, including in txtOtp, runs btnXacNhan_Click.
            this.AcceptButton = btnXacNhan;
        }

        // ===== NUT GUI LAI - CHO 60S =====
        private async void btnGuiLai_Click(object sender, EventArgs e)
        {
            if ((DateTime.Now - _lastGuiMa).TotalSeconds < 60)
            {
                // Example: if 22.7s have passed, (int) truncates to 22, so the message says 38s.
                int remaining = 60 - (int)(DateTime.Now - _lastGuiMa).TotalSeconds;
                lblError.ForeColor = Color.Red;
                lblError.Text = $"Vui lòng chờ {remaining}s trước khi gửi lại!";
                return;
            }

            // Disabled while awaiting so repeated clicks cannot send overlapping requests; the
            // finally block re-enables it on every path.
            btnGuiLai.Enabled = false;
            try
            {
                var result = await ApiClient.PostAsync<LoginResponse>(
                    "api/thiep/sendOtp", new { email = _email });

                if (result != null && result.Success)
                {
                    // The cooldown clock only restarts after a successful send, so a failed or
                    // thrown send can be retried immediately.
                    _lastGuiMa = DateTime.Now;
                    lblError.ForeColor = Color.Green;
                    lblError.Text = $"Đã gửi lại mã về {_email}";
                }
                else
                {
                    lblError.ForeColor = Color.Red;
                    // Uses the server's message when it has text, otherwise a generic failure
                    // text.
                    lblError.Text = result != null && !string.IsNullOrWhiteSpace(result.Message)
                        ? result.Message : "Gửi thất bại!";
                }
            }
            catch (Exception ex)
            {
                lblError.ForeColor = Color.Red;
                lblError.Text = "Lỗi kết nối API!";
                // The label shows a generic connection error, while the exception text goes to a
                // message box.
                MessageBox.Show(ex.Message);
            }
            finally
            {
                btnGuiLai.Enabled = true;
            }
        }

        // ===== NUT XAC NHAN =====
        private async void btnXacNhan_Click(object sender, EventArgs e)
        {
            // Trimming stops leading or trailing spaces from being sent as part of the code and
            // makes a whitespace-only entry count as empty.
            string ma = txtOtp.Text.Trim();

            if (string.IsNullOrEmpty(ma))
            {
                lblError.ForeColor = Color.Red;
                lblError.Text = "Vui lòng nhập mã!";
                return;
            }

            btnXacNhan.Enabled = false;

            try
            {
                // The email, code and user id are all sent so the server can match the code to
                // this registration.
                var result = await ApiClient.PostAsync<LoginResponse>(
                    "api/thiep/verifyOtp", new { email = _email, ma = ma, idUser = _idUser });

                if (result != null && result.Success)
                {
                    // Session values are copied from the verify response before the dialog closes,
                    // so the caller can read them once ShowDialog returns OK.
                    SessionManager.IdUser = result.IdUser;
                    SessionManager.Token = result.Token;
                    SessionManager.Username = result.Username;
                    MessageBox.Show("Đăng ký thành công!");
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    _soLanSai++;
                    // The third unsuccessful reply ends the flow; after the first two the label
                    // shows 2 and then 1 remaining attempts.
                    if (_soLanSai >= 3)
                    {
                        // The deleteUser reply is not inspected. If this call throws, the catch
                        // block runs and the dialog stays open with the counter already at 3, so
                        // the next unsuccessful reply enters this branch again.
                        await ApiClient.PostAsync<LoginResponse>(
                            "api/thiep/deleteUser", new { idUser = _idUser });
                        MessageBox.Show("Nhập sai 3 lần, vui lòng đăng ký lại!");
                        this.DialogResult = DialogResult.Cancel;
                        this.Close();
                        return;
                    }
                    lblError.ForeColor = Color.Red;
                    // Example: after the first failure, 3 - 1 gives "(còn 2 lần)" appended to the
                    // message.
                    lblError.Text = (result != null && !string.IsNullOrWhiteSpace(result.Message)
                        ? result.Message : "Mã không đúng!")
                        + $" (còn {3 - _soLanSai} lần)";
                }
            }
            catch (Exception ex)
            {
                lblError.ForeColor = Color.Red;
                lblError.Text = "Lỗi kết nối API!";
                MessageBox.Show(ex.Message);
            }
            finally
            {
                btnXacNhan.Enabled = true;
            }
        }

        private void RoundedPanel_Paint(object sender, PaintEventArgs e)
        {
            var pnl = (Panel)sender;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Width and height are reduced by 1 so the 1-pixel pen's right and bottom edges stay
            // inside the panel's client area.
            var rect = new Rectangle(0, 0, pnl.Width - 1, pnl.Height - 1);
            using (var path = RoundedRect(rect, 6))
            using (var pen = new Pen(Color.FromArgb(180, 180, 180), 1f))
            {
                // Filling white first covers the panel background before the grey outline is
                // stroked.
                e.Graphics.FillPath(Brushes.White, path);
                e.Graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four quarter arcs, each in a box of 2 × radius.
        /// They go clockwise from the top-left, starting at 180°, and CloseFigure joins them with
        /// straight edges. With radius 8 each corner arc sits in a 16×16 square.
        /// </summary>
        private System.Drawing.Drawing2D.GraphicsPath RoundedRect(Rectangle r, int radius)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
            path.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
            path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseFigure();
            return path;
        }

        private void RoundButton(Button btn, int radius = 8)
        {
            // The full button size is used here, not width minus 1, because the region clips the
            // button rather than being stroked.
            using (var path = RoundedRect(new Rectangle(0, 0, btn.Width, btn.Height), radius))
            {
                // The Region clips both drawing and mouse hits to the rounded shape.
                btn.Region = new System.Drawing.Region(path);
            }
        }

        private void StyleOutlineButton(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            // Clearing Region removes any clipping so the custom paint below can draw the whole
            // button area.
            btn.Region = null;
            btn.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // "this" here is the form, so the fill uses the form's Parent background, or white
                // when the form has no parent.
                e.Graphics.Clear(this.Parent?.BackColor ?? Color.White);
                var rect = new Rectangle(0, 0, btn.Width - 1, btn.Height - 1);
                using (var path = RoundedRect(rect, 8))
                using (var brush = new SolidBrush(Color.White))
                using (var pen = new Pen(Color.FromArgb(100, 60, 220), 1f))
                {
                    e.Graphics.FillPath(brush, path);
                    e.Graphics.DrawPath(pen, path);
                }
                // The handler paints over the whole button, so the caption must be drawn again
                // here, centred in the same rectangle as the outline.
                TextRenderer.DrawText(e.Graphics, btn.Text, btn.Font,
                    rect, btn.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
        }
    }
}
