/*
 * A small modal "please wait" box with no title-bar buttons and no taskbar entry. It shows the
 * given message, and the user cannot dismiss it.
 */
namespace ThiepGenerator
{
    // Hộp "vui lòng chờ" khi đang xử lý; chỉ đóng được khi AllowClose = true
    public class LoadingForm : Form
    {
        public bool AllowClose { get; set; }

        public LoadingForm(string message)
        {
            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;

            this.Text = "Đang xử lý";
            this.BackColor = Color.White;
            this.ClientSize = new Size(380, 120);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.ShowInTaskbar = false;

            this.Controls.Add(new Label
            {
                Text = "⏳ " + message,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 60, 220)
            });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Every close attempt is cancelled until the caller sets AllowClose to true. The
            // caller must set it before calling Close.
            if (!AllowClose) e.Cancel = true;
            base.OnFormClosing(e);
        }
    }
}
