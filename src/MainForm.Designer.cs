using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ThiepGenerator
{
    public partial class MainForm : Form
    {
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(MainForm));

            splitMain = new SplitContainer();
            pnlLeft = new Panel();
            trkQrSize = new TrackBar();
            nudQrSize = new NumericUpDown();
            grpPreview = new GroupBox();
            preview = new PreviewPanel();
            ((System.ComponentModel.ISupportInitialize)(splitMain)).BeginInit();
            splitMain.Panel1.SuspendLayout();
            splitMain.Panel2.SuspendLayout();
            splitMain.SuspendLayout();
            pnlLeft.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(trkQrSize)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(nudQrSize)).BeginInit();
            grpPreview.SuspendLayout();
            SuspendLayout();

            splitMain.Dock = DockStyle.Fill;
            splitMain.Location = new Point(0, 0);
            splitMain.Margin = new Padding(4);
            splitMain.Name = "splitMain";
            splitMain.Panel1.Controls.Add(pnlLeft);
            splitMain.Panel1MinSize = 600;
            splitMain.Panel2.Controls.Add(grpPreview);
            splitMain.Panel2MinSize = 400;
            splitMain.Size = new Size(1502, 828);
            splitMain.SplitterDistance = 748;
            splitMain.SplitterWidth = 6;
            splitMain.TabIndex = 0;

            pnlLeft.AutoScroll = true;
            pnlLeft.BackColor = Color.FromArgb(252, 252, 252);
            pnlLeft.Dock = DockStyle.Fill;
            pnlLeft.Location = new Point(0, 0);
            pnlLeft.Margin = new Padding(4);
            pnlLeft.Name = "pnlLeft";
            pnlLeft.Padding = new Padding(11, 8, 11, 8);
            pnlLeft.Size = new Size(748, 828);
            pnlLeft.TabIndex = 0;
            pnlLeft.Paint += pnlLeft_Paint;

            // --- Dòng 1: Chọn Mẫu ---
            lblSecBackground = new Label
            {
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(64, 64, 64),
                Location = new Point(18, 32),
                Margin = new Padding(4, 0, 4, 0),
                Name = "lblSecBackground",
                Size = new Size(194, 31),
                TabIndex = 0,
                Text = "1. CHỌN MẪU THIỆP"
            };
            btnBackground = new Button
            {
                ForeColor = Color.FromArgb(100, 60, 220),
                Location = new Point(220, 24),
                Margin = new Padding(4),
                Name = "btnBackground",
                Size = new Size(212, 39),
                TabIndex = 1,
                Text = "➕ Chọn mẫu"
            };
            btnBackground.Click += btnBackground_Click;
            line = new Label { BorderStyle = BorderStyle.Fixed3D, ForeColor = SystemColors.ActiveBorder, Location = new Point(14, 94), Margin = new Padding(4, 0, 4, 0), Name = "line", Size = new Size(495, 2), TabIndex = 32 };

            // --- Dòng 2: Số cột ---
            lblSecText = new Label
            {
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(64, 64, 64),
                Location = new Point(18, 121),
                Margin = new Padding(4, 0, 4, 0),
                Name = "lblSecText",
                Size = new Size(134, 31),
                TabIndex = 10,
                Text = "2. SỐ CỘT"
            };
            cmbFieldCount = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FormattingEnabled = true,
                Location = new Point(18, 160),
                Margin = new Padding(4),
                Name = "cmbFieldCount",
                Size = new Size(194, 28),
                TabIndex = 25
            };
            chkShowQr = new CheckBox { AutoSize = true, ForeColor = Color.FromArgb(100, 60, 220), Location = new Point(24, 377), Margin = new Padding(4), Name = "chkShowQr", Size = new Size(18, 17), TabIndex = 26, UseVisualStyleBackColor = true };
            lblShowQr = new Label { Location = new Point(46, 368), Margin = new Padding(4, 0, 4, 0), Name = "lblShowQr", Size = new Size(282, 36), TabIndex = 27, Text = "Sử dụng QR Code", TextAlign = ContentAlignment.MiddleLeft };
            flowLayers = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                Location = new Point(18, 206),
                Margin = new Padding(4),
                Name = "flowLayers",
                Size = new Size(194, 22),
                TabIndex = 23,
                WrapContents = false
            };

            // --- Dòng 3: QR Code ---
            lblSecQR = new Label
            {
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(64, 64, 64),
                Location = new Point(18, 329),
                Margin = new Padding(4, 0, 4, 0),
                Name = "lblSecQR",
                Size = new Size(490, 31),
                TabIndex = 5,
                Text = "3. CẤU HÌNH QR CODE"
            };
            lblQrSize = new Label { Location = new Point(18, 405), Margin = new Padding(4, 0, 4, 0), Name = "lblQrSize", Size = new Size(164, 36), TabIndex = 8, Text = "Kích thước:", TextAlign = ContentAlignment.MiddleLeft };

            nudQrSize.Location = new Point(272, 407);
            nudQrSize.Margin = new Padding(4);
            nudQrSize.Maximum = new decimal(new int[] { 2000, 0, 0, 0 });
            nudQrSize.Minimum = new decimal(new int[] { 10, 0, 0, 0 });
            nudQrSize.Name = "nudQrSize";
            nudQrSize.Size = new Size(98, 27);
            nudQrSize.TabIndex = 9;
            nudQrSize.Value = new decimal(new int[] { 250, 0, 0, 0 });

            trkQrSize.Location = new Point(120, 409);
            trkQrSize.Margin = new Padding(4);
            trkQrSize.Maximum = 2000;
            trkQrSize.Minimum = 10;
            trkQrSize.Name = "trkQrSize";
            trkQrSize.Size = new Size(144, 56);
            trkQrSize.TabIndex = 31;
            trkQrSize.Value = 250;

            cmbQrStyle = new ComboBox();
            cmbQrStyle.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbQrStyle.FormattingEnabled = true;
            cmbQrStyle.Items.AddRange(new object[] { "Không tên mã", "Hiển thị tên mã" });
            cmbQrStyle.Location = new Point(124, 445);
            cmbQrStyle.Margin = new Padding(4);
            cmbQrStyle.Name = "cmbQrStyle";
            cmbQrStyle.Size = new Size(194, 28);
            cmbQrStyle.TabIndex = 46;
            lblLoaiQR = new Label { Location = new Point(18, 440), Margin = new Padding(4, 0, 4, 0), Name = "lblLoaiQR", Size = new Size(106, 36), TabIndex = 45, Text = "Loại QR:", TextAlign = ContentAlignment.MiddleLeft };
            txtNoiDung = new TextBox
            {
                Location = new Point(391, 409),
                Margin = new Padding(4),
                Name = "txtNoiDung",
                Size = new Size(151, 27),
                TabIndex = 43,
                Text = "QRCode"
            };
            lblNoiDung = new Label
            {
                Location = new Point(391, 373),
                Margin = new Padding(4, 0, 4, 0),
                Name = "lblNoiDung",
                Size = new Size(247, 36),
                TabIndex = 42,
                Text = "Nội dung",
                TextAlign = ContentAlignment.MiddleLeft
            };

            // --- Dòng 4: Excel ---
            lblSecExcel = new Label
            {
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(64, 64, 64),
                Location = new Point(18, 519),
                Margin = new Padding(4, 0, 4, 0),
                Name = "lblSecExcel",
                Size = new Size(490, 31),
                TabIndex = 2,
                Text = "4. DỮ LIỆU EXCEL"
            };
            btnExcel = new Button { Location = new Point(18, 561), Margin = new Padding(4), Name = "btnExcel", Size = new Size(146, 39), TabIndex = 3, Text = "Chọn Excel..." };
            btnExcel.Click += btnExcel_Click;
            lblExcelInfo = new Label { Location = new Point(172, 561), Margin = new Padding(4, 0, 4, 0), Name = "lblExcelInfo", Size = new Size(146, 39), TabIndex = 4, Text = "Chưa chọn file", TextAlign = ContentAlignment.MiddleLeft };

            btnExcelMau = new Button
            {
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(120, 80, 220),
                Location = new Point(322, 561),
                Margin = new Padding(4),
                Name = "btnExcelMau",
                Size = new Size(220, 39),
                TabIndex = 38,
                Text = "⬇ Tải file Excel mẫu",
                UseVisualStyleBackColor = false
            };
            btnExcelMau.Click += BtnDownloadTemplate_Click;
            lblExcelGuide1 = new Label
            {
                ForeColor = Color.Red,
                Location = new Point(18, 635),
                Margin = new Padding(4, 0, 4, 0),
                Name = "lblExcelGuide1",
                Size = new Size(608, 43),
                TabIndex = 39,
                Text = "*Lưu ý: bỏ trống cột đầu tiên nếu không dùng QR Code",
                TextAlign = ContentAlignment.MiddleLeft
            };

            lblSecGroupBy = new Label
            {
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(64, 64, 64),
                Location = new Point(18, 721),
                Margin = new Padding(4, 0, 4, 0),
                Name = "lblSecGroupBy",
                Size = new Size(694, 31),
                TabIndex = 30,
                Text = "5. CHIA THIỆP ĐÃ TẠO THEO FOLDER"
            };
            cmbGroupBy = new ComboBox();
            cmbGroupBy.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbGroupBy.FormattingEnabled = true;
            cmbGroupBy.Location = new Point(18, 763);
            cmbGroupBy.Margin = new Padding(4);
            cmbGroupBy.Name = "cmbGroupBy";
            cmbGroupBy.Size = new Size(210, 28);
            cmbGroupBy.TabIndex = 29;
            btnXuatThiep = new Button
            {
                BackColor = Color.FromArgb(100, 60, 220),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.White,
                Location = new Point(15, 906),
                Margin = new Padding(4),
                Name = "btnXuatThiep",
                Size = new Size(276, 52),
                TabIndex = 40,
                Text = "XUẤT HÀNG LOẠT",
                UseVisualStyleBackColor = false
            };
            btnXuatThiep.Click += btnXuatThiep_Click;
            btnPreviewThiep = new Button
            {
                BackColor = Color.White,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(100, 60, 220),
                Location = new Point(355, 908),
                Margin = new Padding(4),
                Name = "btnPreviewThiep",
                Size = new Size(187, 49),
                TabIndex = 41,
                Text = "XUẤT THIỆP",
                UseVisualStyleBackColor = false
            };
            btnPreviewThiep.Click += btnPreviewThiep_Click;
            btnRsPos = new Button
            {
                ForeColor = Color.Red,
                Location = new Point(133, 113),
                Margin = new Padding(4),
                Name = "btnRsPos",
                Size = new Size(212, 39),
                TabIndex = 49,
                Text = "Reset vị trí các cột"
            };
            btnAddFont = new Button
            {
                ForeColor = Color.FromArgb(100, 60, 220),
                Location = new Point(220, 159),
                Margin = new Padding(4),
                Name = "btnAddFont",
                Size = new Size(212, 40),
                TabIndex = 36,
                Text = "➕ Thêm font",
                UseVisualStyleBackColor = true
            };
            btnAddFont.Visible = false;
            line2 = new Label { BorderStyle = BorderStyle.Fixed3D, ForeColor = SystemColors.ActiveBorder, Location = new Point(14, 312), Margin = new Padding(4, 0, 4, 0), Name = "line2", Size = new Size(500, 2), TabIndex = 33 };
            line3 = new Label { BorderStyle = BorderStyle.Fixed3D, ForeColor = SystemColors.ActiveBorder, Location = new Point(18, 490), Margin = new Padding(4, 0, 4, 0), Name = "line3", Size = new Size(500, 2), TabIndex = 34 };
            line4 = new Label { BorderStyle = BorderStyle.Fixed3D, ForeColor = SystemColors.ActiveBorder, Location = new Point(18, 693), Margin = new Padding(4, 0, 4, 0), Name = "line4", Size = new Size(500, 2), TabIndex = 35 };

            pnlLeft.Controls.Add(btnRsPos);
            pnlLeft.Controls.Add(lblLoaiQR);
            pnlLeft.Controls.Add(cmbQrStyle);
            pnlLeft.Controls.Add(txtNoiDung);
            pnlLeft.Controls.Add(lblNoiDung);
            pnlLeft.Controls.Add(btnPreviewThiep);
            pnlLeft.Controls.Add(btnXuatThiep);
            pnlLeft.Controls.Add(lblExcelGuide1);
            pnlLeft.Controls.Add(btnAddFont);
            pnlLeft.Controls.Add(line4);
            pnlLeft.Controls.Add(line3);
            pnlLeft.Controls.Add(line2);
            pnlLeft.Controls.Add(line);
            pnlLeft.Controls.Add(trkQrSize);
            pnlLeft.Controls.Add(lblSecGroupBy);
            pnlLeft.Controls.Add(cmbGroupBy);
            pnlLeft.Controls.Add(lblShowQr);
            pnlLeft.Controls.Add(chkShowQr);
            pnlLeft.Controls.Add(cmbFieldCount);
            pnlLeft.Controls.Add(flowLayers);
            pnlLeft.Controls.Add(lblSecBackground);
            pnlLeft.Controls.Add(btnBackground);
            pnlLeft.Controls.Add(lblSecExcel);
            pnlLeft.Controls.Add(btnExcel);
            pnlLeft.Controls.Add(lblExcelInfo);
            pnlLeft.Controls.Add(lblSecQR);
            pnlLeft.Controls.Add(lblQrSize);
            pnlLeft.Controls.Add(nudQrSize);
            pnlLeft.Controls.Add(lblSecText);
            pnlLeft.Controls.Add(btnExcelMau);

            grpPreview.BackColor = Color.WhiteSmoke;
            grpPreview.Controls.Add(preview);
            grpPreview.Dock = DockStyle.Fill;
            grpPreview.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            grpPreview.ForeColor = Color.FromArgb(64, 64, 64);
            grpPreview.Location = new Point(0, 0);
            grpPreview.Margin = new Padding(4);
            grpPreview.Name = "grpPreview";
            grpPreview.Padding = new Padding(35, 4, 35, 4);
            grpPreview.Size = new Size(748, 828);
            grpPreview.TabIndex = 0;
            grpPreview.TabStop = false;
            grpPreview.Text = "CẤU HÌNH THIỆP";

            preview.BackColor = Color.WhiteSmoke;
            preview.Dock = DockStyle.Fill;
            preview.Location = new Point(35, 24);
            preview.Margin = new Padding(6);
            preview.Name = "preview";
            preview.QrPosition = (PointF)resources.GetObject("preview.QrPosition");
            preview.QrSize = 250;
            preview.ShowQrText = false;
            preview.Size = new Size(678, 800);
            preview.TabIndex = 0;

            // --- THIẾT LẬP FORM ---
            AutoScaleDimensions = new SizeF(120F, 120F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.White;
            ClientSize = new Size(1502, 828);
            Controls.Add(splitMain);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            Margin = new Padding(4);
            MinimumSize = new Size(1500, 875);
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;

            splitMain.Panel1.ResumeLayout(false);
            splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(splitMain)).EndInit();
            splitMain.ResumeLayout(false);
            pnlLeft.ResumeLayout(false);
            pnlLeft.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(trkQrSize)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(nudQrSize)).EndInit();
            grpPreview.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
