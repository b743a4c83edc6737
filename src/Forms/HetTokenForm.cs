namespace ThiepGenerator
{
    // Thông báo hết điểm: OK → sang tab "Liên hệ" để mua thêm, Cancel → đóng
    public class HetTokenForm : Form
    {
        public HetTokenForm(string message)
        {
            float scale = CreateGraphics().DpiX / 120f;

            this.Text = "Hết điểm";
            this.BackColor = Color.White;
            this.ClientSize = new Size(380, 230);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            var lblTitle = new Label
            {
                Text = "Hết điểm",
                Location = new Point(0, 15),
                Size = new Size(380, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 16f / scale, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 60, 220)
            };
            var lblMessage = new Label
            {
                Text = message + "\nVui lòng liên hệ để mua thêm điểm.",
                Location = new Point(20, 60),
                Size = new Size(340, 80),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10f / scale)
            };
            var btnLienHe = new Button
            {
                Text = "Liên hệ",
                Location = new Point(37, 160),
                Size = new Size(150, 38),
                BackColor = Color.FromArgb(100, 60, 220),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                DialogResult = DialogResult.OK
            };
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

            this.Controls.AddRange(new Control[] { lblTitle, lblMessage, btnLienHe, btnDong });
            this.AcceptButton = btnLienHe;
            this.CancelButton = btnDong;
        }
    }
}
