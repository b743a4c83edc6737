namespace ThiepGenerator
{
    // Chưa có mẫu thiệp: OK → người gọi mở tab "Tạo thiệp"
    public class ConfigForm : Form
    {
        public ConfigForm()
        {
            float scale = CreateGraphics().DpiX / 120f;

            this.Text = "Chưa có mẫu thiệp";
            this.BackColor = Color.White;
            this.ClientSize = new Size(380, 210);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            var lblMessage = new Label
            {
                Text = "Bạn chưa cấu hình mẫu thiệp.\nVui lòng chọn hình nền và vị trí các cột ở tab \"Tạo thiệp\" trước khi xuất thiệp.",
                Location = new Point(20, 20),
                Size = new Size(340, 100),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10f / scale)
            };
            var btnTaoThiep = new Button
            {
                Text = "Tạo thiệp",
                Location = new Point(37, 140),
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
                Location = new Point(193, 140),
                Size = new Size(150, 38),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(100, 60, 220),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f / scale, FontStyle.Bold),
                DialogResult = DialogResult.Cancel
            };

            this.Controls.AddRange(new Control[] { lblMessage, btnTaoThiep, btnDong });
            this.AcceptButton = btnTaoThiep;
            this.CancelButton = btnDong;
        }
    }
}
