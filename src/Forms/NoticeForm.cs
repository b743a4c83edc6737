/*
 * A fixed two-button dialog. The title appears in the caption and again as a large heading above
 * the message. The caller supplies the main button's text, and subclasses such as ConfigForm pass
 * their own strings to this constructor. The caller reads the user's choice from the result of
 * ShowDialog.
 */
namespace ThiepGenerator
{
    // Hộp thông báo hai nút dùng chung: nút chính (OK) và "Đóng" (Cancel)
    public class NoticeForm : Form
    {
        public NoticeForm(string title, string message, string okText)
        {
            float scale;
            // Fonts are divided by DPI/120, so at 120 DPI they are used as written.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;

            this.Text = title;
            this.BackColor = Color.White;
            this.ClientSize = new Size(380, 230);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            var lblTitle = new Label
            {
                Text = title,
                Location = new Point(0, 15),
                Size = new Size(380, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 16f / scale, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 60, 220)
            };
            var lblMessage = new Label
            {
                Text = message,
                Location = new Point(20, 60),
                Size = new Size(340, 80),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10f / scale)
            };
            // A button with a DialogResult closes a modal form with that result, so no Click
            // handler is needed.
            var btnOk = new Button
            {
                Text = okText,
                Location = new Point(37, 160),
                Size = new Size(150, 38),
                BackColor = Color.FromArgb(100, 60, 220),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                DialogResult = DialogResult.OK
            };
            // At 150 pixels wide, placed at x 37 and 193, the two buttons leave a 6 pixel gap and
            // equal 37 pixel margins in the 380 pixel client area.
            var btnDong = new Button
            {
                Text = "Đóng",
                Location = new Point(193, 160),
                Size = new Size(150, 38),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(100, 60, 220),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                DialogResult = DialogResult.Cancel
            };

            this.Controls.AddRange(new Control[] { lblTitle, lblMessage, btnOk, btnDong });
            // Enter chooses OK and Esc chooses Cancel, matching the two buttons.
            this.AcceptButton = btnOk;
            this.CancelButton = btnDong;
        }
    }
}
