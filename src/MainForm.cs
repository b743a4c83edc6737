/*
 * Main window for placing text layers and a QR code over a background image, with the text filled
 * from rows of an Excel file. The constructor builds the controls, loads fonts from FontsFolder,
 * restores the saved column count and layer styles, and wires the preview, QR and font controls.
 * Layer styles and positions are stored as JSON in user settings, and a 500 ms timer batches saves
 * during drags. After the form is first shown, it asks an API whether a newer version exists. A
 * header over the tab strip shows the SessionManager login state and handles login and logout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using ThiepGenerator.Properties;

namespace ThiepGenerator
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Sent URL-escaped to the version-check endpoint; the reply decides between a forced
        /// update dialog, a soft-update link, or hiding that link.
        /// </summary>
        private const string CurrentVersion = "2.2";

        // ── Background ────────────────────────────────────────────────────────
        private Image? _background;

        // ── Excel data ────────────────────────────────────────────────────────
        private List<string[]> _excelData = new();
        /// <summary>
        /// Resolved once when the form is constructed, under the current user's desktop folder.
        /// </summary>
        private string _outputFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ThiepOutput");

        // ── Text layers ───────────────────────────────────────────────────────
        private readonly List<TextLayer> _textLayers = new();
        /// <summary>
        /// Editor controls for the layers; the add-font handler pushes each new font name into
        /// every control in this list.
        /// </summary>
        private readonly List<TextLayerControl> _layerControls = new();

        // ── Fonts ─────────────────────────────────────────────────────────────
        private readonly System.Drawing.Text.PrivateFontCollection _privateFonts = new();
        /// <summary>
        /// Maps a font file name without its extension to its full path. A second file with the
        /// same base name overwrites the earlier entry.
        /// </summary>
        private readonly Dictionary<string, string> _fontNameToPath = new();

        /// <summary>
        /// Filled from the soft-update reply and reset to empty when the running version is
        /// current.
        /// </summary>
        private string _softUpdateLink = "";

        // ── State / runtime controls ──────────────────────────────────────────
        private bool _lockingSplitMain;
        /// <summary>
        /// Created by BuildUserHeader and null until then; UpdateUserHeader and PositionUserHeader
        /// return early while it is null.
        /// </summary>
        private Panel? _pnlUserHeader;
        private Label? _lblHeaderEmail;
        private Button? _btnHeaderLogin;
        private LinkLabel? _lnkUpdateVersion;
        private PictureBox? _picNewVersion;
        private MemoryStream? _newGifStream;
        private TabPage? _tabDanhSach;
        private ThiepListPanel? _thiepListPanel;
        private TabPage? _tabDuLieu;
        private DataPanel? _dataPanel;
        private bool _splitMainInitialized;
        /// <summary>
        /// While true, SaveLayerState and ScheduleSaveLayerState do nothing. The constructor sets
        /// it around its own change of the column selection so that restoring does not write state
        /// back.
        /// </summary>
        private bool _isRebuilding;

        // ── Designer controls ─────────────────────────────────────────────────
        private IContainer? components = null;
        private SplitContainer splitMain;
        private Panel pnlLeft;
        private Label lblSecBackground;
        private Label lblSecExcel;
        private Label lblSecQR;
        private Label lblSecText;
        private Button btnBackground;
        private Button btnExcel;
        private Label lblExcelInfo;
        private Label lblQrSize;
        private NumericUpDown nudQrSize;
        private GroupBox grpPreview;
        private PreviewPanel preview;
        private FlowLayoutPanel flowLayers;
        private ComboBox cmbFieldCount;
        private CheckBox chkShowQr;
        private Label lblShowQr;
        private Label lblSecGroupBy;
        private ComboBox cmbGroupBy;
        private TrackBar trkQrSize;
        private Label line;
        private Label line2;
        private Label line3;
        private Label line4;
        private Button btnAddFont;
        private Button btnExcelMau;
        private Label lblExcelGuide1;
        private Button btnXuatThiep;
        private Button btnPreviewThiep;
        private Label lblNoiDung;
        private TextBox txtNoiDung;
        private ComboBox cmbQrStyle;
        private Label lblLoaiQR;
        private Button btnRsPos;

        /// <summary>
        /// Created in the constructor with a 500 ms interval. Its Tick stops it first, so each
        /// burst of scheduling calls leads to one save.
        /// </summary>
        private System.Windows.Forms.Timer? _saveLayerTimer;
        /// <summary>
        /// Restarting moves the save to 500 ms after the last call, so a drag that raises many
        /// LayerMoved events writes settings once. It needs the constructor to have created the
        /// timer.
        /// </summary>
        private void ScheduleSaveLayerState()
        {
            if (_isRebuilding) return;
            _saveLayerTimer!.Stop();
            _saveLayerTimer!.Start();
        }

        // ── Save/Load layer state ─────────────────────────────────────────────
        private void SaveLayerState()
        {
            // The whole save is wrapped in a catch-all, so a failed write leaves the previously
            // stored JSON unchanged.
            if (_isRebuilding) return;
            try
            {
                // The stored state is read first so that layers beyond the current column count
                // keep their stored values instead of being reset.
                var existing = LoadLayerState();
                // Font style flags are split into three booleans, and the colour is kept as a
                // packed ARGB integer so it serializes as a number.
                var liveLayers = _textLayers.Select(l => new TextLayerData
                {
                    FontName = l.FontName,
                    FontSize = l.FontSize,
                    Bold = (l.FontStyle & FontStyle.Bold) != 0,
                    Italic = (l.FontStyle & FontStyle.Italic) != 0,
                    Underline = (l.FontStyle & FontStyle.Underline) != 0,
                    ColorArgb = l.FontColor.ToArgb(),
                    PosX = l.Position.X,
                    PosY = l.Position.Y,
                    TextCase = l.TextCase
                }).ToList();

                // Five entries are written whatever the column count. Example: with 2 live layers
                // and 5 stored, entries 0–1 come from the live layers and 2–4 from storage; with
                // nothing stored, entry 3 gets PosY 200 + 3 × 120 = 560.
                var layers = new List<TextLayerData>();
                int maxLayers = 5;  // always save 5 layers
                for (int i = 0; i < maxLayers; i++)
                {
                    if (i < liveLayers.Count)
                        layers.Add(liveLayers[i]);        // column visible → use live values
                    else if (existing?.Layers is not null && i < existing.Layers.Count)
                        layers.Add(existing.Layers[i]);   // hidden → keep stored values
                    else
                        layers.Add(new TextLayerData { PosY = 200 + i * 120 }); // first time
                }

                // The combo holds boxed ints, so the cast unboxes them; with no selection the
                // count is saved as 0.
                var state = new LayerState
                {
                    ColumnCount = (int)(cmbFieldCount.SelectedItem ?? 0),
                    Layers = layers
                };
                // Compact JSON goes into user settings, and Save writes it out to be read again at
                // the next start or after login.
                Settings.Default.LayerStateJson = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = false });
                Settings.Default.Save();
            }
            catch (Exception) { /* ignore */ }
        }

        /// <summary>
        /// Blank or unparsable JSON gives null, so callers treat a corrupt setting the same as a
        /// first run.
        /// </summary>
        private LayerState? LoadLayerState()
        {
            try
            {
                var json = Settings.Default.LayerStateJson;
                if (string.IsNullOrWhiteSpace(json)) return null;
                return JsonSerializer.Deserialize<LayerState>(json);
            }
            catch (Exception) { return null; }
        }

        // ── Custom fonts ──────────────────────────────────────────────────────
        private void LoadCustomFonts()
        {
            // A missing folder means no custom fonts, with no error.
            if (!Directory.Exists(FontsFolder)) return;
            // .ttf files are read, then .otf files. A file that fails to load is skipped, and the
            // rest still load.
            foreach (var file in Directory.GetFiles(FontsFolder, "*.ttf")
                         .Concat(Directory.GetFiles(FontsFolder, "*.otf")))
            {
                try
                {
                    _privateFonts.AddFontFile(file);
                    var name = Path.GetFileNameWithoutExtension(file);
                    // The key is the file name without its extension, e.g. "Roboto-Bold.ttf"
                    // becomes "Roboto-Bold".
                    _fontNameToPath[name] = file;
                }
                catch { }
            }
        }

        // ── Init ──────────────────────────────────────────────────────────────
        public MainForm()
        {
            // Extract icon from embedded resource — must be done BEFORE InitializeComponent
            using var iconStream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ThiepGenerator.icon256.ico");
            if (iconStream is not null)
                this.Icon = new System.Drawing.Icon(iconStream);

            Text = "XCARD - TẠO THIỆP HÀNG LOẠT V2.2";
            InitializeComponent();
            // The version check waits until the form is first shown, so its dialogs open with a
            // visible owner.
            Shown += async (s, e) => await CheckVersionAsync();
            WrapWithTabs();
            // The font map is handed to the preview before LoadCustomFonts fills it, and the
            // add-font handler hands it over again after adding fonts.
            preview.SetFontResources(_fontNameToPath);
            LoadCustomFonts();
            // The timer is created before any handler that can schedule a save is attached.
            _saveLayerTimer = new System.Windows.Forms.Timer { Interval = 500 };
            _saveLayerTimer.Tick += (s, e) => { _saveLayerTimer.Stop(); SaveLayerState(); };

            // The items are boxed ints 0–5; the casts in the handlers and in IndexOf on restore
            // depend on this. Index 0 is selected before the handler is attached, so that first
            // selection rebuilds nothing.
            cmbFieldCount.Items.AddRange(new object[] { 0, 1, 2, 3, 4, 5 });
            cmbFieldCount.SelectedIndex = 0;
            cmbFieldCount.SelectedIndexChanged += (s, e) =>
            {
                if (cmbFieldCount.SelectedItem is null) return;
                int count = (int)cmbFieldCount.SelectedItem;
                // Stored layers are passed to RebuildLayers so that layers coming back when the
                // count grows get their stored style and position.
                var saved = LoadLayerState();
                RebuildLayers(count, saved?.Layers);

                // btnExcel luôn visible để chọn file, chỉ disable khi count=0
                btnExcel.Enabled = count > 0;

                // Save AFTER rebuild so state is correct
                SaveLayerState();

                if (count > 0) btnRsPos.Visible = true;
                else btnRsPos.Visible = true; // QR vẫn còn dù không có cột

                // Only re-read if already have a file path
                if (count > 0 && !string.IsNullOrEmpty(_dataPanel.ExcelFilePath))
                {
                    try
                    {
                        // If the read throws, _excelData keeps its previous rows, and the label
                        // and a message box show the error.
                        _excelData = ExcelReader.Read(_dataPanel.ExcelFilePath, count);
                        _dataPanel.LoadData(_excelData, count);
                        lblExcelInfo.Text = $"{_excelData.Count} dòng mới";
                        lblExcelInfo.ForeColor = Color.Green;
                    }
                    catch (Exception ex)
                    {
                        lblExcelInfo.Text = "Lỗi đọc Excel!";
                        lblExcelInfo.ForeColor = Color.Red;
                        MessageBox.Show("Lỗi đọc Excel:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };

            // Restore last selection
            var existing = LoadLayerState();
            // IndexOf compares boxed ints by value, so a stored count outside 0–5 is ignored. The
            // guarded selection suppresses the handler's save, and RebuildLayers is then called
            // directly with the stored layers.
            if (existing != null)
            {
                int idx = cmbFieldCount.Items.IndexOf(existing.ColumnCount);
                if (idx >= 0)
                {
                    _isRebuilding = true;
                    cmbFieldCount.SelectedIndex = idx;
                    _isRebuilding = false;
                    RebuildLayers(existing.ColumnCount, existing.Layers);
                }
            }

            // Fix btnExcel theo giá trị thực tế sau khi restore
            btnExcel.Enabled = (int)(cmbFieldCount.SelectedItem ?? 0) > 0;
            // A dragged layer is redrawn and a save is scheduled, so positions persist once the
            // drag settles.
            preview.LayerMoved += (s, e) => { preview.Invalidate(); ScheduleSaveLayerState(); };
            // Any layout pass of the layer list moves the QR section, keeping it below the layer
            // controls as they are added or removed.
            flowLayers.Layout += (s, e) => RepositionQrSection();
            preview.LayerMoved += (s, e) => preview.Invalidate();
            preview.DragIndexChanged += OnDragIndexChanged ;
            // Toggling the QR redraws the preview and shows or hides the QR settings.
            chkShowQr.CheckedChanged += (s, e) =>
            {
                RefreshPreview();
                ToggleQrControls(chkShowQr.Checked);
            };
            ToggleQrControls(chkShowQr.Checked); // initial state

           
            // Double-clicking a layer opens a small modal box to edit that layer's text. An index
            // outside the layer list is ignored.
            preview.LayerDoubleClicked += (s, idx) =>
            {
                if (idx < 0 || idx >= _textLayers.Count) return;
                float scale;
                // The scale is relative to 120 DPI: at 96 DPI it is 0.8, so Dpi(400) gives 320.
                // AutoScaleMode is None, so these sizes are not scaled again.
                using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;
                int Dpi(int v) => (int)(v * scale);
                using var edit = new System.Windows.Forms.Form
                {
                    Text = $"Xem trước Cột {idx + 1}",
                    Width = Dpi(400), Height = Dpi(130),
                    StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                    MaximizeBox = false, MinimizeBox = false,
                    AutoScaleMode = System.Windows.Forms.AutoScaleMode.None
                };
                var tb = new System.Windows.Forms.TextBox
                {
                    Text = _textLayers[idx].Text,
                    Left = Dpi(12), Top = Dpi(12), Width = Dpi(370), Height = Dpi(24)
                };
                var ok = new System.Windows.Forms.Button
                {
                    Text = "OK", Left = Dpi(150), Top = Dpi(50), Width = Dpi(80), Height = Dpi(28),
                    DialogResult = System.Windows.Forms.DialogResult.OK
                };
                edit.Controls.AddRange(new System.Windows.Forms.Control[] { tb, ok });
                edit.AcceptButton = ok;
                // Only OK changes the text; closing the box leaves the layer as it was. The using
                // statement disposes the dialog either way.
                if (edit.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                {
                    _textLayers[idx].Text = tb.Text;
                    RefreshPreview();
                }
            };

            // Group by
            cmbGroupBy.Items.Add("Không chia");
            // Index 0 means no grouping; indexes 1–5 match columns 1–5.
            for (int i = 1; i <= 5; i++) cmbGroupBy.Items.Add($"Cột {i}");
            cmbGroupBy.SelectedIndex = 0;

            // QR size trackbar sync
            trkQrSize.ValueChanged += (s, e) =>
            {
                // The inequality checks stop the two controls from setting each other in a loop.
                // Moving the trackbar to 300 sets the box to 300; the box handler then finds them
                // equal and only redraws the preview.
                if ((int)nudQrSize.Value != trkQrSize.Value)
                    nudQrSize.Value = trkQrSize.Value;
            };
            nudQrSize.ValueChanged += (s, e) =>
            {
                if (trkQrSize.Value != (int)nudQrSize.Value)
                    trkQrSize.Value = (int)nudQrSize.Value;
                RefreshPreview();
            };
			// The style is selected before the handler is attached, so the first selection does
			// not redraw.
			cmbQrStyle.SelectedIndex = 0;
			cmbQrStyle.SelectedIndexChanged += (s, e) => RefreshPreview();

            // Add font
            btnAddFont.Click += (s, e) =>
            {
                // Several font files can be picked at once; cancelling leaves everything
                // unchanged.
                using var dlg = new OpenFileDialog
                {
                    Title = "Chọn font",
                    Filter = "Font files|*.ttf;*.otf|All|*.*",
                    Multiselect = true
                };
                if (dlg.ShowDialog() != DialogResult.OK) return;

                // The folder is created if needed, so LoadCustomFonts finds the copies at the next
                // start.
                Directory.CreateDirectory(FontsFolder);
                foreach (var src in dlg.FileNames)
                {
                    try
                    {
                        var dest = Path.Combine(FontsFolder, Path.GetFileName(src));
                        // An existing file with the same name is not overwritten; the copy already
                        // in the folder is loaded instead.
                        if (!File.Exists(dest)) File.Copy(src, dest);
                        // Each font is registered and offered to every open layer control. A
                        // failure skips only that file.
                        _privateFonts.AddFontFile(dest);
                        var name = Path.GetFileNameWithoutExtension(dest);
                        _fontNameToPath[name] = dest;
                        foreach (var ctrl in _layerControls)
                            ctrl.AddFontToList(name, name);
                    }
                    catch { }
                }

                // The map is handed over again and the preview redrawn so the new fonts can be
                // used right away.
                preview.SetFontResources(_fontNameToPath);
                preview.Invalidate();
            };



            txtNoiDung.TextChanged += (s, e) => RefreshPreview();

            // After confirmation, layer i goes to (100, 200 + i × 120), e.g. layer 2 to y = 440.
            // With a 1200-px-wide background the QR goes to x = 1200 − 280 = 920, y = 20. Setting
            // the box to 260 also redraws through its own handler.
            btnRsPos.Click += (s, e) =>
            {
                if (MessageBox.Show("Reset vị trí các cột và QR về mặc định?", "Xác nhận",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                for (int i = 0; i < _textLayers.Count; i++)
                    _textLayers[i].Position = new PointF(100f, 200 + i * 120);
                // Reset QR về góc phải trên
                if (_background is not null)
                    preview.QrPosition = new PointF(_background.Width - 260 - 20, 20f);
                else
                    preview.QrPosition = new PointF(50f, 50f);
                preview.QrSize = 260;
                nudQrSize.Value = 260;
                RefreshPreview();
                // Save reset positions
                ScheduleSaveLayerState();
            };
        }

        // ── Software Update ───────────────────────────────────────────────────
        private async Task CheckVersionAsync()
        {
            try
            {
                // Availability is checked first; when it fails, a warning is shown and the version
                // request is not sent.
                bool isApiOk = await Task.Run(() => IsApiAvailableAsync());
                if (!isApiOk)
                {
                    MessageBox.Show("Không có kết nối mạng! Vui lòng kiểm tra lại.",
                                    "Lỗi kết nối", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var result = await ApiClient.GetAsync<VersionResponse>(
                    $"api/thiep/checkVersion?version={Uri.EscapeDataString(CurrentVersion)}");

                // A null reply or a reply without Success ends the check quietly.
                if (result is null || !result.Success) return;   // offline or API error

                // NeedUpdate opens the modal update dialog. HasNewVersion only shows the link and
                // icon; otherwise both are hidden and the link is cleared.
                if (result.NeedUpdate)
                {
                    using var dlg = new UpdateForm(result.LatestVersion, result.LinkUpdate);
                    dlg.ShowDialog(this);
                }
                else if (result.HasNewVersion)
                {
                    // Soft update — hiện nút góc phải
                    _softUpdateLink = result.LinkUpdate ?? "";
                    if (_lnkUpdateVersion is not null)
                    {
                        _lnkUpdateVersion.Text    = "Đã có phiên bản mới " + result.LatestVersion;
                        _lnkUpdateVersion.Visible = true;
                        if (_picNewVersion is not null)
                            _picNewVersion.Visible = true;
                        // Positioning is queued with BeginInvoke, so it runs after this handler
                        // returns and the link's new text is in place.
                        BeginInvoke(new Action(RepositionUpdateLink));
                    }
                }
                else
                {
                    // Là bản mới nhất — ẩn nút
                    if (_lnkUpdateVersion is not null)
                    {
                        _lnkUpdateVersion.Visible = false;
                        _lnkUpdateVersion.Text    = "";
                        if (_picNewVersion is not null) _picNewVersion.Visible = false;
                    }
                    _softUpdateLink = "";
                }
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// The link's right edge sits 50 px inside its parent, and the icon sits 6 px to its left,
        /// both centred vertically. Example: parent 800 wide, link 180 wide gives Left = 570; a
        /// 24-px icon gets Left = 570 − 24 − 6 = 540.
        /// </summary>
        private void RepositionUpdateLink()
        {
            if (_lnkUpdateVersion is null || _lnkUpdateVersion.Parent is null) return;
            var parent = _lnkUpdateVersion.Parent;
            int gap = 6;
            int rightMargin = 50;
            int rightEdge = parent.Width - rightMargin;
            _lnkUpdateVersion.Left = rightEdge - _lnkUpdateVersion.Width;
            _lnkUpdateVersion.Top  = (parent.Height - _lnkUpdateVersion.Height) / 2;
            if (_picNewVersion is not null)
            {
                _picNewVersion.Left = _lnkUpdateVersion.Left - _picNewVersion.Width - gap;
                _picNewVersion.Top  = (parent.Height - _picNewVersion.Height) / 2;
                _picNewVersion.BringToFront();
            }
            _lnkUpdateVersion.BringToFront();
        }

        // ── Header đăng nhập — góc phải trên tab (dùng _pnlUserHeader field) ────
        private TabControl? _mainTabControl;

        /// <summary>
        /// The header panel is added to the form itself, not to a tab page, and is moved over the
        /// tab control's top-right corner whenever the tab control or the form resizes.
        /// </summary>
        private void BuildUserHeader(TabControl tabControl)
        {
            // Lưu reference để định vị header theo tab
            _mainTabControl = tabControl;

            // DPI-aware scaling
            float dpiScale;
            // Font sizes are divided by the scale relative to 120 DPI: at 96 DPI the email font is
            // 9 / 0.8 = 11.25 pt; at 120 DPI it stays 9 pt.
            using (Graphics g = CreateGraphics()) dpiScale = g.DpiX / 120f;
            float emailFont = 9f / dpiScale;
            float smallFont = 8f / dpiScale;

            _pnlUserHeader = new Panel
            {
                Width     = 350,
                Height    = 42,
                BackColor = Color.White,
                Anchor    = AnchorStyles.Right | AnchorStyles.Top,
            };

            // TableLayoutPanel cưỡng chế center dọc 100% — per-row vertical center guaranteed
            var hdrTable = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                ColumnCount = 4,
                RowCount    = 1,
                BackColor   = Color.White,
                Margin      = new Padding(0),
                Padding     = new Padding(0),
            };
            hdrTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));          // emoji
            hdrTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));          // "Email:"
            // The email column takes the width left over after the auto-sized emoji, label and
            // button columns.
            hdrTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));      // email — absorbs space
            hdrTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));          // button
            // Row cao = 42, control center = 21 — đây là per-row centering, cưỡng chế
            hdrTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));

            var lblEmoji = new Label
            {
                Text      = "👤",
                AutoSize  = true,
                Font      = new Font("Segoe UI Emoji", emailFont + 3f),
                Anchor    = AnchorStyles.Left,
                Margin    = new Padding(5, 0, 5, 0),
            };
            var lblEmailTxt = new Label
            {
                Text      = "Email:",
                AutoSize  = true,
                Font      = new Font("Segoe UI", emailFont),
                Anchor    = AnchorStyles.Left,
                Margin    = new Padding(0),
            };
            // With AutoSize off and Dock Fill, a long email is cut off with an ellipsis instead of
            // widening the row.
            _lblHeaderEmail = new Label
            {
                Text      = "",
                AutoSize  = false,   // fill cell — truncate với "..."
                Font      = new Font("Segoe UI", emailFont, FontStyle.Bold),
                ForeColor = Color.Blue,
                AutoEllipsis = true,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                MaximumSize = new Size(0, 42),   // không bao giờ cao hơn row
            };
            _btnHeaderLogin = new Button
            {
                Height     = 34,
                AutoSize   = true,       // ← expand theo text thực
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding    = new Padding(12, 0, 12, 0),
                FlatStyle  = FlatStyle.Flat,
                BackColor  = Color.FromArgb(100, 60, 220),
                ForeColor  = Color.White,
                Cursor     = Cursors.Hand,
                Anchor     = AnchorStyles.Right,
                Font       = new Font("Segoe UI", smallFont, FontStyle.Bold),
            };
            _btnHeaderLogin.FlatAppearance.BorderSize = 0;
            // The rounded region is fixed to the button's current size, so the Resize handler
            // rebuilds it when the text changes the auto-sized width.
            RoundButton(_btnHeaderLogin, 8);  // Bo góc 8px
            _btnHeaderLogin.Resize += (s, e) => RoundButton(_btnHeaderLogin, 8);
            _btnHeaderLogin.Click += BtnHeaderLogin_Click;

            hdrTable.Controls.Add(lblEmoji,        0, 0);
            hdrTable.Controls.Add(lblEmailTxt,     1, 0);
            hdrTable.Controls.Add(_lblHeaderEmail, 2, 0);
            hdrTable.Controls.Add(_btnHeaderLogin, 3, 0);

            _pnlUserHeader.Controls.Add(hdrTable);
            Controls.Add(_pnlUserHeader);
            // The panel is placed and filled as soon as it is built, so it shows the current login
            // state straight away.
            PositionUserHeader();
            UpdateUserHeader();

            // Reposition khi tab hoặc window resize (header luôn ở góc phải tab)
            tabControl.Resize += (s, e) => PositionUserHeader();
            this.Resize += (s, e) => PositionUserHeader();
            _pnlUserHeader.BringToFront();
        }

        /// <summary>
        /// The panel's right edge sits 8 px inside the tab control's right edge and 3 px below its
        /// top. BringToFront keeps it above the tabs drawn beneath it.
        /// </summary>
        private void PositionUserHeader()
        {
            if (_pnlUserHeader is null || _mainTabControl is null) return;
            _pnlUserHeader.Left = _mainTabControl.Right - _pnlUserHeader.Width - 8;
            _pnlUserHeader.Top  = _mainTabControl.Top + 3;
            _pnlUserHeader.BringToFront();
        }

        /// <summary>
        /// A user counts as logged in when SessionManager.IdUser is not 0. The label and button are
        /// created together with the panel, so they exist once the null check passes.
        /// </summary>
        private void UpdateUserHeader()
        {
            if (_pnlUserHeader is null) return;
            bool loggedIn = SessionManager.IdUser != 0;
            _lblHeaderEmail.Text      = loggedIn ? SessionManager.Username : "Chưa đăng nhập";
            _lblHeaderEmail.ForeColor = loggedIn ? Color.Blue : Color.Gray;
            _btnHeaderLogin.Text      = loggedIn ? "➜]" : "Đăng nhập";
            _btnHeaderLogin.BackColor = loggedIn ? Color.IndianRed : Color.FromArgb(100, 60, 220);
        }

        /// <summary>
        /// Logging in reloads fonts and the saved layers, then refreshes the header and brings the
        /// window forward. Logging out clears the three session fields and returns to the first
        /// tab.
        /// </summary>
        private void BtnHeaderLogin_Click(object? sender, EventArgs e)
        {
            if (SessionManager.IdUser == 0)
            {
                // Mở LoginForm (modal)
                using var login = new LoginForm();
                if (login.ShowDialog(this) == DialogResult.OK)
                {
                    // Sau login: load fonts + layer state
                    LoadCustomFonts();
                    var savedLayers = LoadLayerState();
                    if (savedLayers != null)
                    {
                        int idx = cmbFieldCount.Items.IndexOf(savedLayers.ColumnCount);
                        if (idx >= 0)
                        {
                            // This selection is not guarded by _isRebuilding, so if the index
                            // changes the handler also rebuilds and saves before the explicit
                            // rebuild.
                            cmbFieldCount.SelectedIndex = idx;
                            RebuildLayers(savedLayers.ColumnCount, savedLayers.Layers);
                        }
                    }
                    UpdateUserHeader();
                    // Đảm bảo form MainForm hiển thị sau khi login (LoginForm modal có thể ẩn nó)
                    this.WindowState = FormWindowState.Normal;
                    this.BringToFront();
                    this.Activate();
                    if (this.Owner != null)
                    {
                        this.Owner.WindowState = FormWindowState.Normal;
                        this.Owner.Activate();
                    }
                }
            }
            else
            {
                if (MessageBox.Show("Bạn có chắc muốn đăng xuất?", "Đăng xuất",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    SessionManager.IdUser   = 0;
                    SessionManager.Token    = 0;
                    SessionManager.Username = "";
                    UpdateUserHeader();
                    if (_mainTabControl is not null) _mainTabControl.SelectedIndex = 0;
                }
            }
        }

        // ── RoundButton: bo góc login button ──────────────────
        private System.Drawing.Drawing2D.GraphicsPath RoundedRect(System.Drawing.Rectangle r, int radius)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(r.X, r.Y, radius, radius, 180, 90);
            path.AddArc(r.Right - radius, r.Y, radius, radius, 270, 90);
            path.AddArc(r.Right - radius, r.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(r.X, r.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// The path is disposed once the Region has been built from it; the Region then clips both
        /// drawing and clicks to the rounded shape.
        /// </summary>
        private void RoundButton(System.Windows.Forms.Button btn, int radius)
        {
            using var path = RoundedRect(new System.Drawing.Rectangle(0, 0, btn.Width, btn.Height), radius);
            btn.Region = new System.Drawing.Region(path);
        }

        /// <summary>
        /// The seven QR settings controls are shown or hidden together, then the section is
        /// repositioned so the layout matches its visible height.
        /// </summary>
        private void ToggleQrControls(bool visible)
        {
            lblQrSize.Visible = visible;
            nudQrSize.Visible = visible;
            trkQrSize.Visible = visible;
            lblNoiDung.Visible = visible;
            txtNoiDung.Visible = visible;
            cmbQrStyle.Visible = visible;
            lblLoaiQR.Visible = visible;
            RepositionQrSection();
        }
    }
}
