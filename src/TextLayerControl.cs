/*
 * A WinForms user control that edits one TextLayer's font family, size, bold/italic/underline
 * style, letter-case mode and color, writing each change into the layer and raising LayerChanged.
 * The constructor fills the font list from installed families. The host then calls Init with a
 * position index, the layer and a shared PrivateFontCollection, which copies the layer's values
 * into the controls. LoadFromLayer sets _isLoading so the control events it fires don't write back
 * into the layer. Colors come from a dialog or a typed hex code, and OnPaint draws a colored frame
 * that is thicker and filled while highlighted.
 */
using System.Drawing.Text;

namespace ThiepGenerator
{
    public class TextLayerControl : UserControl
    {
        public event EventHandler? LayerChanged;
        public TextLayer Layer => _layer;
        /// <summary>
        /// Init replaces this default, and Layer returns that same object, which every handler
        /// edits in place.
        /// </summary>
        private TextLayer _layer = new TextLayer { FontColor = Color.Black };

        /// <summary>
        /// Stays null until Init runs, so the font-file handler and ResolveFont must only run after
        /// Init.
        /// </summary>
        private PrivateFontCollection _privateFonts = null!;
        private bool _isHighlighted = false;
        /// <summary>
        /// True while LoadFromLayer pushes layer values into controls, so OnFontChanged ignores the
        /// change events that causes.
        /// </summary>
        private bool _isLoading = false;
        private Color _borderColor = Color.Gray;

        /// <summary>
        /// Picked by the index passed to Init: index 2 gets the third entry, and index 5 or higher
        /// falls back to gray.
        /// </summary>
        private static readonly Color[] BORDER_COLORS = new Color[] {
            Color.FromArgb(214, 22, 43),
            Color.FromArgb(59, 110, 231),
            Color.FromArgb(128, 0, 128),
            Color.FromArgb(14, 157, 48),
            Color.FromArgb(240, 183, 40)
        };

        public TextLayerControl()
        {
            InitializeComponent();
            PopulateFonts();
        }

        public void Init(int index, TextLayer layer, PrivateFontCollection privateFonts)
        {
            _layer = layer;
            _privateFonts = privateFonts;
            _borderColor = index < BORDER_COLORS.Length ? BORDER_COLORS[index] : Color.Gray;
            // The title is one-based, so index 0 shows "Cột 1".
            _lblTitle!.Text = $"Cột {index + 1}";
            _lblTitle!.ForeColor = _borderColor;
            _lblTitle!.AutoSize = true;
            cmbCase.Items.Clear();
            // Item order is the TextCase integer stored on the layer: 0 is the first entry through
            // 3 for the last.
            cmbCase.Items.AddRange(new object[] { "Nguyên bản", "Viết hoa chữ cái đầu", "Viết hoa hết", "Viết thường hết" });
            // Set before the handler is attached, so this selection doesn't fire OnFontChanged;
            // LoadFromLayer then applies the layer's real TextCase under the _isLoading guard.
            cmbCase.SelectedIndex = 0;
            cmbCase.SelectedIndexChanged += OnFontChanged;
            LoadFromLayer();
            Invalidate();
            this.applyScales();

        }
        public void ApplySavedState()
        {
            LoadFromLayer();
        }

        public void applyScales()
        {
            float scale;
            // At 96 DPI scale is 0.8 and fonts become 11.25 pt; at 120 DPI they stay 9 pt; at 144
            // DPI they become 7.5 pt.
            using (Graphics g = this.CreateGraphics()) scale = g.DpiX / 120f;

            Font = new Font("Segoe UI", 9f / scale, FontStyle.Regular, GraphicsUnit.Point);
            nudSize.Font = new Font("Segoe UI", (9f / scale), FontStyle.Regular);
            txtHex.Font = new Font("Segoe UI", 9f / scale, FontStyle.Bold);
            chkBold.Font = new Font("Segoe UI", 9f / scale, FontStyle.Bold);
            chkItalic.Font = new Font("Segoe UI", 9f / scale, FontStyle.Italic);
            chkUnderline.Font = new Font("Segoe UI", 9f / scale, FontStyle.Underline);
            pnlColor.Font = new Font("Segoe UI", 9f / scale, FontStyle.Regular);
            btnPickColor.Font = new Font("Segoe UI", 9f / scale, FontStyle.Regular);
            _lblTitle.Font = new Font("Segoe UI", 9f / scale, FontStyle.Bold);
            cmbCase.Font = new Font("Segoe UI", 9f / scale, FontStyle.Regular);
            cmbFont.Font = new Font("Segoe UI", (9f / scale), FontStyle.Regular);


        }
        /// <summary>
        /// A one-argument call binds here rather than to the overload with an optional parameter.
        /// </summary>
        public void AddFontToList(string fontName)
        {
            if (!cmbFont.Items.Contains(fontName))
                cmbFont.Items.Insert(0, fontName);
            // Selecting the item fires OnFontChanged, which stores the name again and raises
            // LayerChanged unless _isLoading is set.
            if (_layer.FontName == fontName)
                cmbFont.SelectedItem = fontName;
        }
        // Thêm font với tên đã map
        public void AddFontToList(string fontName, string displayName = null)
        {
            // When a display name is given, it is what gets listed and what is compared with the
            // layer's FontName.
            string name = displayName ?? fontName;
            if (!cmbFont.Items.Contains(name))
                cmbFont.Items.Insert(0, name);
            if (_layer.FontName == name)
                cmbFont.SelectedItem = name;
        }

        public void SetHighlight(bool highlighted)
        {
            // Marshals calls from other threads onto the UI thread before touching state.
            if (InvokeRequired)
            {
                Invoke(() => { SetHighlight(highlighted); });
                return;
            }
            _isHighlighted = highlighted;
            Invalidate();
            // Update paints synchronously, so the frame changes before this call returns.
            Update(); // force repaint ngay lập tức
        }

        private void PopulateFonts()
        {
            cmbFont.Items.Clear();
            // Only installed families are listed here; private fonts are added later through
            // AddFontToList or the font-file picker.
            foreach (FontFamily ff in FontFamily.Families)
                cmbFont.Items.Add(ff.Name);
        }

        private void btnPickFont_Click(object sender, EventArgs e)
        {
            using var dlg = new OpenFileDialog { Title = "Chọn font", Filter = "Font files|*.ttf;*.otf|All|*.*", Multiselect = true };
            if (dlg.ShowDialog() != DialogResult.OK) return;
            foreach (string path in dlg.FileNames)
            {
                try
                {
                    // The name snapshot is what lets the lookup below tell which family the file
                    // added.
                    var before = _privateFonts.Families.Select(f => f.Name).ToList();
                    _privateFonts.AddFontFile(path);
                    // Families xếp theo tên: font mới là họ chưa có trước đó, không phải phần tử cuối
                    var ff = _privateFonts.Families.FirstOrDefault(f => !before.Contains(f.Name)) ?? _privateFonts.Families[_privateFonts.Families.Length - 1];
                    if (!cmbFont.Items.Contains(ff.Name)) cmbFont.Items.Add(ff.Name);
                    // Selecting fires OnFontChanged, which copies the name into the layer.
                    cmbFont.SelectedItem = ff.Name;
                }
                catch { }
            }
        }

        private Font ResolveFont(TextLayer layer)
        {
            // Lookup order is a private family with the exact name, then an installed font by
            // name, then the layer's own GetFont if construction throws.
            foreach (var ff in _privateFonts.Families)
                if (ff.Name == layer.FontName)
                    return new Font(ff, layer.FontSize, layer.FontStyle);
            try { return new Font(layer.FontName, layer.FontSize, layer.FontStyle); }
            catch { return layer.GetFont(); }
        }

        // ── Load ──────────────────────────────────────────────────────

        private void LoadFromLayer()
        {
            _isLoading = true;
            int fi = cmbFont.Items.IndexOf(_layer.FontName);
            cmbFont.SelectedIndex = fi >= 0 ? fi : 0;
            // The layer's size must be within the 6 to 300 range set in InitializeComponent, or
            // NumericUpDown throws.
            nudSize.Value = (decimal)_layer.FontSize;
            chkBold.Checked = _layer.FontStyle.HasFlag(FontStyle.Bold);
            chkItalic.Checked = _layer.FontStyle.HasFlag(FontStyle.Italic);
            chkUnderline.Checked = _layer.FontStyle.HasFlag(FontStyle.Underline);
            pnlColor.BackColor = _layer.FontColor;

            cmbCase.SelectedIndex = _layer.TextCase;
            UpdateHex();
            _isLoading = false;
        }

        private void UpdateHex()
        {
            Color c = _layer.FontColor;
            // Alpha is dropped: a color with R 255, G 128, B 0 shows as "#FF8000".
            txtHex.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            // màu chữ hex phụ thuộc độ sáng của màu đang chọn
            txtHex.ForeColor = c.GetBrightness() < 0.5f ? Color.Gray : c;
        }
        private void txtHex_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
                ApplyHexColor();
        }

        /// <summary>
        /// Enter applies the color and leaving applies it again, so LayerChanged can fire twice for
        /// one edit.
        /// </summary>
        private void txtHex_Leave(object sender, EventArgs e)
        {
            ApplyHexColor();
        }

        private void ApplyHexColor()
        {
            try
            {
                string hex = txtHex.Text.Trim().TrimStart('#');
                // Input that isn't six digits is ignored and stays in the box as typed.
                if (hex.Length != 6) return;
                Color c = Color.FromArgb(
                    Convert.ToInt32(hex.Substring(0, 2), 16),
                    Convert.ToInt32(hex.Substring(2, 2), 16),
                    Convert.ToInt32(hex.Substring(4, 2), 16));
                _layer.FontColor = c;
                pnlColor.BackColor = c;
                UpdateHex();
                LayerChanged?.Invoke(this, EventArgs.Empty);
            }
            catch { UpdateHex(); } // hex sai → revert
        }

        // ── Vẽ viền ───────────────────────────────────────────────────

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_isHighlighted)
            {
                // highlight: nền đổi màu + viền dày hơn
                using var bg = new SolidBrush(Color.FromArgb(40, _borderColor));
                // Inset one pixel with width minus three so the pen stays inside the client area;
                // alpha 40 keeps the fill faint.
                e.Graphics.FillRectangle(bg, 1, 1, Width - 3, Height - 3);
                using var pen = new Pen(_borderColor, 4f);
                e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
            }
            else
            {
                using var pen = new Pen(_borderColor, 2f);
                e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
            }
        }
        // ── Events ────────────────────────────────────────────────────

        private void OnFontChanged(object sender, EventArgs e)
        {
            if (_isLoading) return;
            if (cmbFont.SelectedItem == null) return;
            // All controls are read together, so a change to any one rewrites every font property
            // of the layer.
            _layer.FontName = cmbFont.SelectedItem!.ToString()!;
            _layer.FontSize = (float)nudSize.Value;
            FontStyle style = FontStyle.Regular;
            if (chkBold.Checked) style |= FontStyle.Bold;
            if (chkItalic.Checked) style |= FontStyle.Italic;
            if (chkUnderline.Checked) style |= FontStyle.Underline;
            _layer.FontStyle = style;
            _layer.TextCase = cmbCase.SelectedIndex;
            LayerChanged?.Invoke(this, e);
        }

        private void btnPickColor_Click(object sender, EventArgs e)
        {
            // The dialog opens on the current color; clicking the swatch panel also routes here.
            using var dlg = new ColorDialog { Color = _layer.FontColor, FullOpen = true };
            if (dlg.ShowDialog() != DialogResult.OK) return;
            _layer.FontColor = dlg.Color;
            pnlColor.BackColor = dlg.Color;
            UpdateHex();
            LayerChanged?.Invoke(this, e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null!;
        private ComboBox cmbFont = null!;
        private NumericUpDown nudSize = null!;
        private CheckBox chkBold = null!, chkItalic = null!, chkUnderline = null!;
        private Panel pnlColor = null!;
        private Button btnPickColor = null!;
        private TextBox txtHex = null!;
        private Button btnPickFont = null!;
        private Label _lblTitle = null!;
        private ComboBox cmbCase = null!;

        /// <summary>
        /// Wires every editor except cmbCase to its handler; cmbCase is hooked in Init. nudSize
        /// ranges from 6 to 300 and starts at 40. The final font line applies the same DPI division
        /// as applyScales.
        /// </summary>
        private void InitializeComponent()
        {
            cmbFont = new ComboBox();
            btnPickFont = new Button();
            nudSize = new NumericUpDown();
            chkBold = new CheckBox();
            chkItalic = new CheckBox();
            chkUnderline = new CheckBox();
            pnlColor = new Panel();
            btnPickColor = new Button();
            txtHex = new TextBox();
            _lblTitle = new Label();
            cmbCase = new ComboBox();
            ((System.ComponentModel.ISupportInitialize)nudSize).BeginInit();
            SuspendLayout();

            // cmbFont: hàng 1, chiếm rộng nhất
            cmbFont.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFont.Location = new Point(56, 3);
            cmbFont.Name = "cmbFont";
            cmbFont.Size = new Size(161, 28);
            cmbFont.TabIndex = 0;
            cmbFont.Font = new Font("Segoe UI", 9F, FontStyle.Underline, GraphicsUnit.Point, 0);
            cmbFont.SelectedIndexChanged += OnFontChanged;

            // btnPickFont
            btnPickFont.Location = new Point(82, 35);
            btnPickFont.Name = "btnPickFont";
            btnPickFont.Size = new Size(85, 28);
            btnPickFont.TabIndex = 0;
            btnPickFont.Text = "Chọn font";
            btnPickFont.Visible = false;
            btnPickFont.Click += btnPickFont_Click;

            // nudSize
            nudSize.Location = new Point(163, 35);
            nudSize.Maximum = new decimal(new int[] { 300, 0, 0, 0 });
            nudSize.Minimum = new decimal(new int[] { 6, 0, 0, 0 });
            nudSize.Name = "nudSize";
            nudSize.Size = new Size(55, 27);
            nudSize.TabIndex = 1;
            nudSize.Value = new decimal(new int[] { 40, 0, 0, 0 });
            nudSize.Font = new Font("Segoe UI", 9F);
            nudSize.ValueChanged += OnFontChanged;

            // chkBold
            chkBold.Appearance = Appearance.Button;
            chkBold.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
            chkBold.Location = new Point(226, 5);
            chkBold.Name = "chkBold";
            chkBold.Size = new Size(32, 26);
            chkBold.TabIndex = 2;
            chkBold.Text = "B";
            chkBold.TextAlign = ContentAlignment.MiddleCenter;
            chkBold.CheckedChanged += OnFontChanged;

            // chkItalic
            chkItalic.Appearance = Appearance.Button;
            chkItalic.Font = new Font("Segoe UI", 9f, FontStyle.Italic, GraphicsUnit.Point, 0);
            chkItalic.Location = new Point(263, 5);
            chkItalic.Name = "chkItalic";
            chkItalic.Size = new Size(32, 26);
            chkItalic.TabIndex = 3;
            chkItalic.Text = "I";
            chkItalic.TextAlign = ContentAlignment.MiddleCenter;
            chkItalic.CheckedChanged += OnFontChanged;

            // chkUnderline
            chkUnderline.Appearance = Appearance.Button;
            chkUnderline.Font = new Font("Segoe UI", 9f, FontStyle.Underline, GraphicsUnit.Point, 0);
            chkUnderline.Location = new Point(300, 5);
            chkUnderline.Name = "chkUnderline";
            chkUnderline.Size = new Size(32, 26);
            chkUnderline.TabIndex = 4;
            chkUnderline.Text = "U";
            chkUnderline.TextAlign = ContentAlignment.MiddleCenter;
            chkUnderline.CheckedChanged += OnFontChanged;

            // pnlColor
            pnlColor.BackColor = Color.White;
            pnlColor.BorderStyle = BorderStyle.FixedSingle;
            pnlColor.Font = new Font("Segoe UI", 9F, FontStyle.Underline, GraphicsUnit.Point, 0);
            pnlColor.Cursor = Cursors.Hand;
            pnlColor.Location = new Point(226, 37);
            pnlColor.Name = "pnlColor";
            pnlColor.Size = new Size(30, 25);
            pnlColor.TabIndex = 6;
            pnlColor.Click += btnPickColor_Click;


            // btnPickColor
            btnPickColor.BackColor = Color.FromArgb(230, 240, 255);
            btnPickColor.FlatStyle = FlatStyle.Flat;
            btnPickColor.Location = new Point(148, 36);
            btnPickColor.Name = "btnPickColor";
            btnPickColor.Size = new Size(85, 26);
            btnPickColor.TabIndex = 6;
            btnPickColor.Text = "🎨 Chọn màu";
            btnPickColor.UseVisualStyleBackColor = false;
            btnPickColor.Visible = false;
            btnPickColor.Click += btnPickColor_Click;

            // txtHex
            txtHex.Font = new Font("Consolas", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            txtHex.Location = new Point(262, 38);
            txtHex.Name = "txtHex";
            txtHex.Size = new Size(71, 25);
            txtHex.TabIndex = 7;
            txtHex.Text = "#FFFFFF";
            txtHex.TextAlign = HorizontalAlignment.Center;
            txtHex.KeyDown += txtHex_KeyDown;
            txtHex.Leave += txtHex_Leave;

            // Label tiêu đề cột
            _lblTitle.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            _lblTitle.Location = new Point(9, 7);
            _lblTitle.Name = "_lblTitle";
            _lblTitle.Size = new Size(36, 26);
            _lblTitle.TabIndex = 8;
            _lblTitle.Text = "Cột";
            _lblTitle.TextAlign = ContentAlignment.MiddleLeft;

            // cmbCase
            cmbCase.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCase.FormattingEnabled = true;
            cmbCase.Location = new Point(9, 35);
            cmbCase.Name = "cmbCase";
            cmbCase.Font = new Font("Segoe UI", 9F);
            cmbCase.Size = new Size(150, 28);
            cmbCase.TabIndex = 5;

            //UserControl
            AutoScaleDimensions = new SizeF(120F, 120F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = true;
            Controls.Add(cmbCase);
            Controls.Add(_lblTitle);
            Controls.Add(btnPickFont);
            Controls.Add(cmbFont);
            Controls.Add(nudSize);
            Controls.Add(chkBold);
            Controls.Add(chkItalic);
            Controls.Add(chkUnderline);
            Controls.Add(pnlColor);
            Controls.Add(btnPickColor);
            Controls.Add(txtHex);
            Name = "TextLayerControl";
            Size = new Size(354, 70);
            ((System.ComponentModel.ISupportInitialize)nudSize).EndInit();
            using (Graphics g = this.CreateGraphics())
                this.Font = new Font("Segoe UI", 9f / (g.DpiX / 120f), FontStyle.Regular, GraphicsUnit.Point);



            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
