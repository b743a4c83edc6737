/*
 * A modal dialog that names the latest version and offers one button to open the update link. Any
 * way the form closes ends the whole application, so the user cannot keep using this version past
 * this dialog.
 */
using System.Diagnostics;

namespace ThiepGenerator
{
    // Bắt buộc cập nhật: mở link tải bản mới; đóng hộp này là thoát chương trình
    public class UpdateForm : Form
    {
        public UpdateForm(string latestVersion, string? linkUpdate)
        {
            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;

            this.Text = "Cập nhật phần mềm";
            this.BackColor = Color.White;
            this.ClientSize = new Size(380, 210);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            var lblMessage = new Label
            {
                Text = $"Đã có phiên bản mới {latestVersion}.\nVui lòng cập nhật để tiếp tục sử dụng.",
                Location = new Point(20, 20),
                Size = new Size(340, 90),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 60, 220)
            };
            var btnCapNhat = new Button
            {
                Text = "Cập nhật ngay",
                Location = new Point(37, 130),
                Size = new Size(306, 38),
                BackColor = Color.FromArgb(100, 60, 220),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold)
            };
            btnCapNhat.Click += (s, e) =>
            {
                // UseShellExecute hands the link to the shell, which opens a URL in the default
                // browser.
                try { Process.Start(new ProcessStartInfo { FileName = linkUpdate, UseShellExecute = true }); }
                catch (Exception ex) { MessageBox.Show("Không thể mở link cập nhật:\n" + linkUpdate + "\n" + ex.Message); }
                // The form closes after either outcome, which also exits the program.
                Close();
            };

            this.Controls.AddRange(new Control[] { lblMessage, btnCapNhat });
            // The exit runs on FormClosed, so the title-bar close button and Alt+F4 also end the
            // application.
            this.FormClosed += (s, e) => Application.Exit();
        }
    }
}
