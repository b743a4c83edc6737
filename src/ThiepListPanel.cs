/*
 * Shows a user's card rows in a grid and turns them into JPG cards. Rows are imported from Excel
 * to a server API, and each row is rendered through ImageGenerator. Load and LoadFromDb set the
 * render settings and fill three lists, _dataRows, _thiepIds and _rowStatus, which share one data
 * index; each grid row keeps that index in its Tag. Creating one card or all cards runs these
 * checks in order: the API answers, a background is set, the token balance is enough and the file
 * naming is valid. The image is then rendered on a pool thread, and the insert and the status are
 * recorded through the API. Deletes call the API first and change the local lists only when it
 * succeeds, and the point balance read from the server is cached in SessionManager.Token.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;

namespace ThiepGenerator
{
    public class ThiepListPanel : UserControl
    {
        /// <summary>
        /// Each entry holds the code at index 0 and the column values from index 1. An entry's
        /// position is its data index, which also indexes _thiepIds and _rowStatus.
        /// </summary>
        private System.Collections.Generic.List<string[]> _dataRows = new System.Collections.Generic.List<string[]>();
        /// <summary>
        /// When rendering, the template at position k is cloned and given the row's value at index
        /// k+1, so the first layer shows column 1.
        /// </summary>
        private System.Collections.Generic.List<TextLayer> _layerTemplates = new System.Collections.Generic.List<TextLayer>();
        private System.Drawing.Image? _background;
        private System.Drawing.PointF _qrPosition;
        private int _qrSize;
        private System.Drawing.Text.PrivateFontCollection? _privateFonts;
        private string _outputFolder = "";
        private bool _showQrText = false;
        private bool _useQr = false;
        /// <summary>
        /// A value of -1 means no grouping. Otherwise GetOutPath uses the row value at this index
        /// as the name of a subfolder under OutputFolder.
        /// </summary>
        private int _groupByCol = -1;
        /// <summary>
        /// Sets how many "Cột" columns the grid shows and the naming combos offer. It is also
        /// passed to ExcelReader.Read when importing.
        /// </summary>
        private int _columnCount = 1;
        /// <summary>
        /// Holds StatusError, StatusPending or StatusDone for each data index. In LoadFromDb the
        /// values come straight from the server's TrangThai field.
        /// </summary>
        private System.Collections.Generic.List<int> _rowStatus = new System.Collections.Generic.List<int>();
        private Panel _listPanel;

        private DataGridView _grid;
        private Label _lblNguoiDung;
        private Label _lblToken;

        private Label _lblMessage;

        private Label _lblTotal;

        private Label _lblEmail = null;  
        private Label _lblPoint = null;  
        private Label _lblPointIcon = null; 
        private Label _lblPointTitle = null;
        /// <summary>
        /// In both combos, index 0 is "(Không chọn)" and index k is column k, so SelectedIndex can
        /// be used directly as an index into a row array.
        /// </summary>
        private CheckBox _chkUseMa;
        private ComboBox _cmbName1, _cmbName2;
        private Button btnAll, btnDeleteAll;
        private Label _lblDone, _lblPending, _lblError;

        /// <summary>
        /// These same numbers are sent to api/thiep/updateTrangThai and compared with the server's
        /// TrangThai. Display code treats any value other than -1 or 1 as pending.
        /// </summary>
        private const int StatusError = -1;
        private const int StatusPending = 0;
        private const int StatusDone = 1;
        public event EventHandler? ExcelChanged;
        public event EventHandler? FolderChanged;

        /// <summary>
        /// Passed to ImageGenerator with every render. It is replaced only when LoadFromDb receives
        /// a non-null map.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> _fontNameToPath = new System.Collections.Generic.Dictionary<string, string>();

        public string ExcelFilePath { get; private set; } = "";
        /// <summary>
        /// Starts as a ThiepOutput folder on the desktop and changes only through BtnFolder_Click.
        /// GetOutPath builds every output path from it, and explorer opens it when a run finishes.
        /// </summary>
        public string OutputFolder { get; private set; } = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "ThiepOutput");

        /// <summary>
        /// Server ids aligned with _dataRows by index. Load empties this list, and only LoadFromDb
        /// fills it, so id-based actions need a LoadFromDb first.
        /// </summary>
        private System.Collections.Generic.List<long> _thiepIds = new System.Collections.Generic.List<long>();
        private long _currentSessionId = -1;

        public ThiepListPanel()
        {
            // Fonts below are divided by the ratio of the actual DPI to the same 120 baseline used
            // here.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(120, 120);
            // BuildUI runs first and adds its docked panels, then BuildTopBar adds its bar last.
            // Docked controls added later take the outer edge, so that bar sits above everything
            // BuildUI docks to the top.
            BuildUI();
            BuildTopBar();
        }
        private void BuildTopBar()
        {
            float scale;
            // scale is the screen DPI over 120. At 144 DPI it is 1.2, so a requested 8 pt font
            // becomes about 6.67 pt.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;

            Panel bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = Color.WhiteSmoke,
                Padding = new Padding(6, 6, 6, 0)
            };

            // Created hidden and never shown. The visible import button comes from BuildUI.
            Button btnExcel = new Button
            {
                Text = "Chọn Excel...",
                Width = 110,
                Height = 38,
                Left = 6,
                Top = 6,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(100, 60, 220),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Visible = false
            };

            // Hidden, but ImportExcelAsync and SetExcelFilePath still write progress and errors
            // into it.
            lblExcelInfo = new Label
            {
                Text = "Chưa chọn file",
                Left = 124,
                Top = 12,
                Width = 200,
                ForeColor = Color.Gray,
                Visible = false
            };

            Button btnFolder = new Button
            {
                Text = "Thư mục lưu...",
                Width = 150,
                Height = 38,
                Left = 6,
                Top = 6,
                Font = new Font("Segoe UI", 8 / scale),
                Cursor = Cursors.Hand
            };
            btnFolder.Click += BtnFolder_Click;

            // Shows the current OutputFolder. BtnFolder_Click rewrites it after a folder is
            // picked.
            lblFolder = new Label
            {
                Text = OutputFolder,
                Left = 155,
                Top = 16,
                Width = 445,
                ForeColor = Color.Green,
                Font = new Font("Segoe UI", 8 / scale)
            };

            bar.Controls.AddRange(new Control[] {  btnExcel, lblExcelInfo, btnFolder, lblFolder,});

            // A white strip docked to the right of the bar that holds the star, the "Điểm:" title,
            // the balance and the refresh button.
            FlowLayoutPanel pnlUser = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Dock = DockStyle.Right,
                Padding = new Padding(8, 4, 8, 4),
                BackColor = Color.White
            };
 
            _lblPointIcon = new Label
            {
                Text = "⭐",
                AutoSize = true,
                Font = new Font("Segoe UI Emoji", 11f / scale),
                Anchor = AnchorStyles.Left
            };

            _lblPointTitle = new Label
            {
                Text = "Điểm:",
                AutoSize = true,
                Font = new Font("Segoe UI", 9f / scale),
                Anchor = AnchorStyles.Left
            };

            // Starts from the cached SessionManager.Token. The "#,##0" format adds the current
            // culture's group separators, so 12345 shows as 12,345.
            _lblPoint = new Label
            {
                Text = SessionManager.Token.ToString("#,##0"),
                AutoSize = true,
                Font = new Font("Segoe UI", 11f / scale, FontStyle.Bold),
                ForeColor = Color.Green,
                Anchor = AnchorStyles.Left
            };

            Button btnRefreshToken = new Button
            {
                Text = "🔄",
                Width = 34,
                Height = 40,
                Font = new Font("Segoe UI Emoji", 11f / scale),
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleCenter
            };
            btnRefreshToken.FlatAppearance.BorderSize = 0;
            // The button stays disabled while the request runs, so repeated clicks cannot start
            // overlapping refreshes. The finally block enables it again even if the update throws.
            btnRefreshToken.Click += async (s, e) =>
            {
                btnRefreshToken.Enabled = false;
                try { await UpdateTokenDisplayAsync(); }
                finally { btnRefreshToken.Enabled = true; }
            };

            _lblPointIcon.Margin = new Padding(0, 4, 8, 0);
            _lblPointTitle.Margin = new Padding(0, 5, 8, 0);
            _lblPoint.Margin = new Padding(0, 2, 8, 0);
            btnRefreshToken.Margin = new Padding(0, 0, 0, 0);
            pnlUser.MinimumSize = new Size(220, 40);
            pnlUser.Controls.Add(_lblPointIcon);
            pnlUser.Controls.Add(_lblPointTitle);
            pnlUser.Controls.Add(_lblPoint);
            pnlUser.Controls.Add(btnRefreshToken);
            pnlUser.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pnlUser.Location = new Point(bar.ClientSize.Width - pnlUser.Width - 8, 2);
            pnlUser.BackColor = Color.White;
            // Captured by the Paint handler and holds the size the current rounded Region was
            // built for. The Region is rebuilt only when the panel's size differs from it.
            Size regionSize = Size.Empty;
            pnlUser.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // The rectangle is inset by 1 pixel and shrunk by 3, so the 2-pixel border pen
                // stays inside the clipped region.
                Rectangle rect = new Rectangle(1, 1, pnlUser.Width - 3, pnlUser.Height - 3);

                using (System.Drawing.Drawing2D.GraphicsPath path = CreateRoundedRect(rect, 8))
                using (Pen pen = new Pen(Color.FromArgb(180, 210, 255), 2))
                {
                    // Chỉ đặt lại vùng bo góc khi đổi kích thước (đặt vùng làm panel vẽ lại)
                    if (pnlUser.Size != regionSize)
                    {
                        regionSize = pnlUser.Size;
                        // The old Region is disposed before a new one is assigned, so repeated
                        // resizes do not leave earlier regions alive.
                        pnlUser.Region?.Dispose();
                        pnlUser.Region = new Region(path);
                    }
                    e.Graphics.DrawPath(pen, path);
                }
            };
            bar.Controls.Add(pnlUser);

            Controls.Add(bar);
        }
        /// <summary>
        /// Builds a closed rounded rectangle from four arcs whose bounding boxes are radius by
        /// radius. The corner radius is therefore radius/2, so 8 gives 4-pixel corners. The arcs
        /// run clockwise from the top-left (180°), and AddArc joins them with straight edges;
        /// CloseFigure adds the final left edge. The caller owns and disposes the returned path.
        /// </summary>
        private System.Drawing.Drawing2D.GraphicsPath CreateRoundedRect(System.Drawing.Rectangle rect, int radius)
        {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
            path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
            path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            return path;
        }
        /// <summary>
        /// Builds the file-naming strip: a "Mã" checkbox and two column combos. The combos stay
        /// empty until RebuildNamingCombos fills them, which Load and LoadFromDb do. Each control's
        /// Left is chained to the Right of the control before it.
        /// </summary>
        private Panel BuildNamingPanel()
        {
            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;
            Panel panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 45,
                BackColor = Color.WhiteSmoke,
                Padding = new Padding(6, 4, 6, 4)
            };

            Label lblFileName = new Label { Text = "Tên file:", Left = 6, Top = 8, AutoSize = true, Font = new Font("Segoe UI", 9 / scale) };
            _chkUseMa = new CheckBox { Text = "Mã", AutoSize = true, Left = lblFileName.Right + 8, Top = 8, Font = new Font("Segoe UI", 9 / scale), Checked = true };
            _cmbName1 = new ComboBox { Left = _chkUseMa.Right + 10, Top = 6, Height = 28, AutoSize = true, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9 / scale) };
            _cmbName2 = new ComboBox { Left = _cmbName1.Right + 10, Top = 6, Height = 28, AutoSize = true, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9 / scale) };
            Label lblExample = new Label { Name = "lblExample", Text = "", AutoSize = true, Left = _cmbName2.Right + 15, Top = 11, ForeColor = Color.Gray, Font = new Font("Segoe UI", 8 / scale) };

            // Any change to the three naming inputs refreshes the preview label.
            _chkUseMa.CheckedChanged += (s, e) => UpdateNamingExample(lblExample);
            _cmbName1.SelectedIndexChanged += (s, e) => UpdateNamingExample(lblExample);
            _cmbName2.SelectedIndexChanged += (s, e) => UpdateNamingExample(lblExample);
            panel.Controls.AddRange(new Control[] { lblFileName, _chkUseMa, _cmbName1, _cmbName2, lblExample });

            return panel;
        }
        /// <summary>
        /// Previews the naming pattern using the labels, not real row data. With "Mã" checked,
        /// combo 1 on "Cột 2" and combo 2 on none, the label shows "→ Mã_Cột 2.jpg". BuildFileName
        /// later sanitizes each part and drops parts that come out empty.
        /// </summary>
        private void UpdateNamingExample(Label lbl)
        {
            List<string> parts = new List<string>();
            if (_chkUseMa.Checked) parts.Add("Mã");
            if (_cmbName1.SelectedIndex > 0) parts.Add(_cmbName1.Text);
            if (_cmbName2.SelectedIndex > 0) parts.Add(_cmbName2.Text);
            lbl.Text = parts.Count > 0 ? "→ " + string.Join("_", parts) + ".jpg" : "→ (chưa chọn)";
        }

        /// <summary>
        /// Maps a status to its label. Any value that is neither StatusError nor StatusDone falls
        /// to the pending text.
        /// </summary>
        private string GetStatusText(int status) => status switch
        {
            StatusError => "Lỗi tạo thiệp",
            StatusDone => "Đã xuất",
            _ => "Chưa xuất",
        };

        /// <summary>
        /// The import starts before the loading dialog opens. The dialog is shown only if the task
        /// is still running, so a task that already finished cannot leave a modal dialog open with
        /// nothing to close it. While ShowDialog blocks, its message loop runs the import's
        /// continuations, and ImportExcelAsync's finally block closes the form. The await then
        /// surfaces any exception.
        /// </summary>
        private async void BtnExcel_Click(object? sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Excel|*.xls;*.xlsx" })
            {
                if (dlg.ShowDialog() != DialogResult.OK)
                    return;

                using (LoadingForm loading = new LoadingForm("Đang import Excel, vui lòng chờ..."))
                {
                    var task = ImportExcelAsync(dlg.FileName, loading);
                    if (!task.IsCompleted) loading.ShowDialog(this);
                    await task;
                }
            }
        }

        /// <summary>
        /// Reads the sheet on a pool thread and refuses the file if the first column has duplicate
        /// codes. Otherwise it posts all rows to insertThiepBatch and raises ExcelChanged on
        /// success. The local row lists are not touched here. Every path ends in the finally block,
        /// which closes the loading form.
        /// </summary>
        private async Task ImportExcelAsync(string fileName, LoadingForm loading)
        {
            try
            {
                // Set before reading, so the property names the chosen file even if the import
                // then fails.
                ExcelFilePath = fileName;
                lblExcelInfo.Text = "Đang tải...";
                lblExcelInfo.ForeColor = Color.Gray;

                var importedRows = await Task.Run(() => ExcelReader.Read(ExcelFilePath, _columnCount));

                // Codes are trimmed, blank codes are skipped and comparison ignores case. Each row
                // is reported as its list index plus 2. For example, "A1" at index 0 and "a1 " at
                // index 3 form one group reported as "A1: dòng 2, 5".
                var duplicatedMaList = importedRows
                    .Select((r, index) => new
                    {
                        Ma = r.Length > 0 ? r[0].Trim() : "",
                        RowNumber = index + 2
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.Ma))
                    .GroupBy(x => x.Ma, StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1)
                    .Select(g => new
                    {
                        MaQR = g.Key,
                        Rows = string.Join(", ", g.Select(x => x.RowNumber))
                    })
                    .ToList();

                if (duplicatedMaList.Count > 0)
                {
                    // At most 10 duplicate groups are listed, one per line.
                    string detail = string.Join("\n", duplicatedMaList.Take(10).Select(x => $"- {x.MaQR}: dòng {x.Rows}"));
                    lblExcelInfo.Text = "File Excel bị trùng mã!";
                    lblExcelInfo.ForeColor = Color.Red;

                    MessageBox.Show("Không thể import vì file Excel có mã bị trùng ở cột đầu tiên:\n\n" +
                                    detail,
                                    "Trùng mã trong Excel",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                    // Nothing is sent to the server. The finally block still closes the loading
                    // form.
                    return;
                }

                // Each row becomes fixed fields MaQR and Cot1 to Cot5. Missing columns are sent as
                // empty strings and values past index 5 are dropped. MaQR keeps the untrimmed cell
                // text; the trimmed value was only used for the duplicate check.
                var importData = importedRows.Select(r => new
                {
                    MaQR = r.Length > 0 ? r[0] : "",
                    Cot1 = r.Length > 1 ? r[1] : "",
                    Cot2 = r.Length > 2 ? r[2] : "",
                    Cot3 = r.Length > 3 ? r[3] : "",
                    Cot4 = r.Length > 4 ? r[4] : "",
                    Cot5 = r.Length > 5 ? r[5] : "",
                }).ToList();

                ApiResponse? resp = await ApiClient.PostAsync<ApiResponse>(
                    "api/thiep/insertThiepBatch",
                    new { idUser = SessionManager.IdUser, rows = importData });

                // A null response counts as a failure, the same as Success being false.
                if (resp?.Success == true)
                {
                    lblExcelInfo.Text = $"{Path.GetFileName(fileName)} — đã lưu {importedRows.Count} dòng";
                    lblExcelInfo.ForeColor = Color.DarkGreen;
                    ExcelChanged?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    lblExcelInfo.Text = Path.GetFileName(fileName) + " — lỗi lưu DB";
                    lblExcelInfo.ForeColor = Color.Red;

                    string msg = "Import thất bại!";

                    // A non-blank server message replaces the generic failure text.
                    if (!string.IsNullOrWhiteSpace(resp?.Message))
                    {
                        msg = resp.Message;
                    }

                    // The loading form is closed before HetTokenForm opens so that it does not
                    // stay modal behind the new dialog. AllowClose is set to true before every
                    // Close in this file.
                    if (resp?.Code == "OVER_LIMIT")
                    {
                        loading.AllowClose = true;

                        // When the call arrives off the form's thread, Close is marshalled to that
                        // thread through Invoke.
                        if (loading.InvokeRequired)
                            loading.Invoke(new Action(() => loading.Close()));
                        else
                            loading.Close();

                        using (var frm = new HetTokenForm(msg))
                        {
                            if (frm.ShowDialog(this) == DialogResult.OK)
                            {
                                // Finds the first TabControl directly on the top-level form and
                                // selects the first page whose text contains "Liên hệ". If there
                                // is no such control or page, nothing changes.
                                var tab = TopLevelControl!.Controls.OfType<TabControl>().FirstOrDefault();
                                if (tab != null)
                                {
                                    foreach (TabPage tp in tab.TabPages)
                                    {
                                        if (tp.Text.Contains("Liên hệ"))
                                        {
                                            tab.SelectedTab = tp;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // Returning here skips the generic warning box below, because HetTokenForm
                        // has already shown the message.
                        return;
                    }
                    MessageBox.Show(msg, "Không thể import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                lblExcelInfo.Text = "Lỗi import Excel!";
                lblExcelInfo.ForeColor = Color.Red;

                MessageBox.Show("Lỗi đọc/lưu Excel:\n" + ex.Message,
                                "Lỗi",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, including early returns and exceptions. It ends the
                // ShowDialog call in BtnExcel_Click, or closes the form again if the OVER_LIMIT
                // branch already closed it.
                if (!loading.IsDisposed)
                {
                    loading.AllowClose = true;

                    if (loading.InvokeRequired)
                        loading.Invoke(new Action(() => loading.Close()));
                    else
                        loading.Close();
                }
            }
        }
        /// <summary>
        /// Only records the path and shows its file name. No file is read and nothing is sent to
        /// the server.
        /// </summary>
        public void SetExcelFilePath(string path)
        {
            ExcelFilePath = path;
            lblExcelInfo.Text = System.IO.Path.GetFileName(path);
        }
        private Label lblExcelInfo;
        private Label lblFolder;
        /// <summary>
        /// The dialog opens at the current OutputFolder. On OK the property, the label and
        /// FolderChanged are updated; Cancel leaves all three unchanged.
        /// </summary>
        private void BtnFolder_Click(object? sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog { SelectedPath = OutputFolder })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    OutputFolder = dlg.SelectedPath;
                    lblFolder.Text = dlg.SelectedPath;
                    FolderChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Clears only the grid rows. The three data lists and the count labels keep their values.
        /// </summary>
        public void ShowMessage(string msg)
        {
            _grid.Rows.Clear();
            _lblMessage.Text = msg;
            _lblMessage.Visible = true;
        }

        /// <summary>
        /// Takes the caller's list object itself, so later RemoveAt or Clear calls here change that
        /// same list. Every row starts as pending and _thiepIds is emptied, so these rows have no
        /// server ids. The grid columns and naming combos are rebuilt before RenderList, so the
        /// cell arrays match the columns.
        /// </summary>
        public void Load(
            System.Collections.Generic.List<string[]> dataRows,
            System.Drawing.Image? background,
            System.Drawing.PointF qrPosition,
            int qrSize,
            System.Collections.Generic.List<TextLayer> layerTemplates,
            string outputFolder,
            System.Drawing.Text.PrivateFontCollection? privateFonts,
            bool useQr,
            int groupByCol = -1,
            int columnCount = 1)
        {
            _dataRows = dataRows;
            _background = background;
            _qrPosition = qrPosition;
            _qrSize = qrSize;
            _layerTemplates = layerTemplates;
            _outputFolder = outputFolder;
            _privateFonts = privateFonts;
            _useQr = useQr;
            _groupByCol = groupByCol;
            _columnCount = columnCount;

            RebuildGridColumns();
            RebuildNamingCombos();

            _thiepIds = new System.Collections.Generic.List<long>();
            _rowStatus = new System.Collections.Generic.List<int>();
            // Adds one pending status per row, so RenderList's Math.Min count equals the number of
            // rows.
            foreach (string[] _ in dataRows)
                _rowStatus.Add(StatusPending);

            _lblMessage.Visible = false;
            // The refresh is started without being awaited. GetTokenConLaiAsync handles its own
            // exceptions, so none reach this call.
            _ = UpdateTokenDisplayAsync();
            _lblTotal.Text = $"Tổng: {dataRows.Count} thiệp";
            RenderList();
        }

        /// <summary>
        /// Works like Load, but rows, ids and statuses come from api/thiep/getThiep for
        /// SessionManager.IdUser, and it also sets _showQrText and the font map. All three lists
        /// are projected from the same resp.Data sequence, so they stay aligned by index. The
        /// balance refresh at the end runs whatever the outcome.
        /// </summary>
        public async Task LoadFromDb(
        System.Drawing.Image? background,
        System.Drawing.PointF qrPosition,
        int qrSize,
        System.Collections.Generic.List<TextLayer> layerTemplates,
        string outputFolder,
        System.Drawing.Text.PrivateFontCollection? privateFonts,
        bool useQr,
        int groupByCol,
        int columnCount,
        bool showQrText = false,
        System.Collections.Generic.Dictionary<string, string>? fontNameToPath = null)
        {
            _background = background;
            _qrPosition = qrPosition;
            _qrSize = qrSize;
            _layerTemplates = layerTemplates;
            _outputFolder = outputFolder;
            _privateFonts = privateFonts;
            _useQr = useQr;
            _groupByCol = groupByCol;
            _columnCount = columnCount;
            _showQrText = showQrText;
            if (fontNameToPath != null) _fontNameToPath = fontNameToPath;
            RebuildGridColumns();
            RebuildNamingCombos();
            // Shows the loading text in the message label while the request runs. Both failure
            // branches below only change this text.
            _lblMessage.Text = "Đang tải...";
            _lblMessage.Visible = true;

            try
            {
                ThiepListResponse? resp = await ApiClient.GetAsync<ThiepListResponse>(
                    $"api/thiep/getThiep?idUser={SessionManager.IdUser}");

                if (resp?.Success == true && resp.Data != null)
                {
                    // Each array always has six entries: the code and Cot1 to Cot5. The grid shows
                    // only the first _columnCount value columns.
                    _dataRows = resp.Data.Select(t => new string[]
                    {t.MaQR, t.Cot1, t.Cot2, t.Cot3, t.Cot4, t.Cot5}).ToList();

                    _thiepIds = resp.Data.Select(t => t.IdThiep).ToList();

                    _rowStatus = resp.Data.Select(t => t.TrangThai).ToList();

                    _lblMessage.Visible = false;
                    _lblTotal.Text = "Tổng: " + _dataRows.Count + " thiệp";
                    RenderList();
                }
                else
                {
                    // On an unsuccessful or empty response the lists and grid keep whatever they
                    // held before.
                    _lblMessage.Text = "Chưa có dữ liệu.";
                }
            }
            catch
            {
                _lblMessage.Text = "Lỗi tải dữ liệu!";
            }

            await UpdateTokenDisplayAsync();
        }
        /// <summary>
        /// Rebuilds the columns in this order: Ma, Col1 to Col{_columnCount}, Status, BtnTao,
        /// BtnXoa. RenderList builds its cell arrays in the same order. BuildUI already attached
        /// both handlers and this method runs on every load, so each handler is removed before it
        /// is added to keep it attached exactly once.
        /// </summary>
        private void RebuildGridColumns()
        {
            _grid.Columns.Clear();

            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ma", HeaderText = "Mã", Width = 150, ReadOnly = true });

            for (int i = 1; i <= _columnCount; i++)
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = $"Col{i}", HeaderText = $"Cột {i}", Width = 180, ReadOnly = true });

            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Trạng thái", Width = 100, ReadOnly = true });

            var btn = new DataGridViewButtonColumn
            {
                Name = "BtnTao",
                HeaderText = "",
                Text = "Xuất thiệp",   
                UseColumnTextForButtonValue = true,
                Width = 70
            };
            _grid.Columns.Add(btn);

            var btnDel = new DataGridViewButtonColumn
            {
                Name = "BtnXoa",
                HeaderText = "",
                Text = "Xóa",
                UseColumnTextForButtonValue = true,
                Width = 70
            };
            _grid.Columns.Add(btnDel);

            _grid.CellClick -= Grid_CellClick;
            _grid.CellFormatting -= Grid_CellFormatting;
            _grid.CellClick += Grid_CellClick;
            _grid.CellFormatting += Grid_CellFormatting;
        }
        private void BuildUI()
        {
            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;

            // The button row: import and template download at the left, bulk create centred, reset
            // at the right.
            Panel pnlButton = new Panel { Dock = DockStyle.Top, Height = 50 };

            Button btnExcel = new Button
            {
                Text = "Import Excel",
                Width = 250,
                Height = 40,
                BackColor = Color.FromArgb(0, 128, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10 / scale, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            btnExcel.Click += BtnExcel_Click;

            Button btnTemplate = new Button
            {
                Text = "⬇ Tải file mẫu",
                Width = 250,
                Height = 40,
                Left = btnExcel.Right + 25,
                BackColor = Color.White,              
                ForeColor = Color.FromArgb(120, 80, 220), 
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10 / scale, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            btnTemplate.Click += BtnDownloadTemplate_Click;

            btnAll = new Button
            {
                Text = "Xuất thiệp toàn bộ",
                Width = 250,
                Height = 40,
                BackColor = Color.FromArgb(100, 60, 220),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10 / scale, FontStyle.Bold),
                Anchor = AnchorStyles.None
            };
            btnAll.Click += BtnAll_Click;

            btnDeleteAll = new Button
            {
                Text = "Reset dữ liệu",
                Width = 250,
                Height = 40,
                BackColor = Color.IndianRed,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10 / scale, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnDeleteAll.FlatAppearance.BorderSize = 0;
            btnDeleteAll.Click += BtnDeleteAll_Click;

            // Recomputed on every resize. With a panel 1000 wide, btnAll.Left is (1000-250)/2 =
            // 375 and btnDeleteAll.Left is 1000-250-10 = 740. Both are centred vertically in the
            // 50-pixel height.
            pnlButton.Resize += (s, e) =>
            {
                btnAll.Left = (pnlButton.Width - btnAll.Width) / 2;
                btnAll.Top = (pnlButton.Height - btnAll.Height) / 2;

                btnDeleteAll.Left = pnlButton.Width - btnDeleteAll.Width - 10;
                btnDeleteAll.Top = (pnlButton.Height - btnDeleteAll.Height) / 2;
            };

            pnlButton.Controls.Add(btnExcel);
            pnlButton.Controls.Add(btnTemplate);
            pnlButton.Controls.Add(btnAll);
            pnlButton.Controls.Add(btnDeleteAll);

            _lblMessage = new Label
            {
                Text = "",
                Dock = DockStyle.Top,
                Height = 40,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 10 / scale),
                Visible = false
            };

            // The four count labels use fixed Left offsets. UpdateTotalLabel rewrites their text
            // and sets these offsets again.
            Panel statusBar = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.WhiteSmoke, Padding = new Padding(12, 6, 12, 4) };
            _lblTotal = new Label { Text = "Tổng: 0", Left = 8, Top = 4, AutoSize = true, Font = new Font("Segoe UI", 11 / scale, FontStyle.Bold), ForeColor = Color.Black };
            _lblDone = new Label { Text = "Đã xuất: 0", Left = 150, Top = 4, AutoSize = true, Font = new Font("Segoe UI", 11 / scale, FontStyle.Bold), ForeColor = Color.Green };
            _lblPending = new Label { Text = "Chưa xuất: 0", Left = 300, Top = 4, AutoSize = true, Font = new Font("Segoe UI", 11 / scale, FontStyle.Bold), ForeColor = Color.Orange };
            _lblError = new Label { Text = "Lỗi tạo thiệp: 0", Left = 450, Top = 4, AutoSize = true, Font = new Font("Segoe UI", 11 / scale, FontStyle.Bold), ForeColor = Color.Red };
            statusBar.Controls.AddRange(new Control[] { _lblTotal, _lblDone, _lblPending, _lblError });
            Panel pnlGrid = new Panel
            {
                Dock = DockStyle.Fill
            };

            _grid = new DataGridView
            {
                Anchor = AnchorStyles.None,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                RowTemplate = { Height = 36 },
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9 / scale),
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

            // Starts with five value columns. RebuildGridColumns replaces the set with
            // _columnCount columns on each load.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ma", HeaderText = "Mã", Width = 180, ReadOnly = true });
            for (int i = 1; i <= 5; i++)
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = $"Col{i}", HeaderText = $"Cột {i}", Width = 180, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Trạng thái", Width = 100, ReadOnly = true });
            var btn = new DataGridViewButtonColumn { Name = "BtnTao", HeaderText = "", Text = "Tạo", UseColumnTextForButtonValue = true, Width = 70 };
            _grid.Columns.Add(btn);
            var btnDel = new DataGridViewButtonColumn { Name = "BtnXoa", HeaderText = "", Text = "Xóa", UseColumnTextForButtonValue = true, Width = 70 };
            _grid.Columns.Add(btnDel);
            _grid.CellClick += Grid_CellClick;
            _grid.CellFormatting += Grid_CellFormatting;

            pnlGrid.Controls.Add(_grid);

            pnlGrid.Resize += (s, e) =>
            {
                _grid.Left = (pnlGrid.Width - _grid.Width) / 2;
                _grid.Top = 10;
            };
            // Docked controls added later take the outer edge. From the top down this gives the
            // naming panel, the button row, the message label and the status bar, with the grid
            // panel filling the rest.
            Controls.Add(pnlGrid);
            Controls.Add(statusBar);
            Controls.Add(_lblMessage);
            Controls.Add(pnlButton);
            Controls.Add(BuildNamingPanel());
        }

        /// <summary>
        /// Copies the embedded resource "ThiepGenerator.excelmau.xlsx" to the chosen path,
        /// overwriting any existing file through FileMode.Create. It then opens the file and its
        /// folder through the shell. Only the opening step is inside try; the resource copy is not.
        /// </summary>
        private void BtnDownloadTemplate_Click(object? sender, EventArgs e)
        {
            using (var sfd = new SaveFileDialog
            {
                Filter = "Excel File (*.xlsx)|*.xlsx",
                FileName = "excel-mau.xlsx"
            })
            {
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("ThiepGenerator.excelmau.xlsx"))
                    {
                        // GetManifestResourceStream returns null when no resource with that exact
                        // name is in the assembly.
                        if (stream == null)
                        {
                            MessageBox.Show("Không tìm thấy file template trong resource!");
                            return;
                        }

                        using (var file = new FileStream(sfd.FileName, FileMode.Create, FileAccess.Write))
                        {
                            stream.CopyTo(file);
                        }
                    }

                    MessageBox.Show("Tải file mẫu thành công!");

                    try
                    {
                        var psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = sfd.FileName,
                            UseShellExecute = true,
                        };
                        System.Diagnostics.Process.Start(psi);

                        // The dialog returns a full path, so GetDirectoryName gives its folder
                        // here.
                        string folder = System.IO.Path.GetDirectoryName(sfd.FileName)!;
                        var psiFolder = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = folder,
                            UseShellExecute = true,
                        };
                        System.Diagnostics.Process.Start(psiFolder);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Không thể mở file/thư mục: " + ex.Message);
                    }

                }
            }
        }


        /// <summary>
        /// Enables or disables the bulk-create and reset buttons together. The per-row grid buttons
        /// are not affected.
        /// </summary>
        public void SetHasBackground(bool has)
        {
            btnAll.Enabled = has;
            btnDeleteAll.Enabled = has;
        }
        /// <summary>
        /// Item k (k ≥ 1) reads "Cột k", and BuildFileName reads row[k] for it. Both combos are
        /// reset to index 0 on every load, which raises SelectedIndexChanged and refreshes the
        /// preview.
        /// </summary>
        private void RebuildNamingCombos()
        {
            _cmbName1.Items.Clear();
            _cmbName2.Items.Clear();

            _cmbName1.Items.Add("(Không chọn)");
            _cmbName2.Items.Add("(Không chọn)");

            for (int i = 1; i <= _columnCount; i++)
            {
                _cmbName1.Items.Add($"Cột {i}");
                _cmbName2.Items.Add($"Cột {i}");
            }

            _cmbName1.SelectedIndex = 0;
            _cmbName2.SelectedIndex = 0;
        }
        /// <summary>
        /// Header clicks have RowIndex -1 and are ignored. The data index comes from the row's Tag,
        /// not its position in the grid. The button columns are found by name, so this works after
        /// RebuildGridColumns replaces them.
        /// </summary>
        private void Grid_CellClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            int dataIndex = (int)_grid.Rows[e.RowIndex].Tag!;

            if (e.ColumnIndex == _grid.Columns["BtnTao"].Index)
            {
                CreateOne(dataIndex);
            }
            else if (e.ColumnIndex == _grid.Columns["BtnXoa"].Index)
            {
                if (MessageBox.Show("Bạn có chắc muốn xóa thiệp này?", "Xác nhận",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    DeleteOne(dataIndex, e.RowIndex);
            }
        }

        /// <summary>
        /// Colours each row from its _rowStatus entry whenever a cell is formatted. Rows without a
        /// Tag, and Tags outside the status list, keep their current style.
        /// </summary>
        private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;

            var row = _grid.Rows[e.RowIndex];
            if (row.Tag == null) return;

            int dataIndex = (int)row.Tag!;
            if (dataIndex < 0 || dataIndex >= _rowStatus.Count) return;

            bool isDone = _rowStatus[dataIndex] == StatusDone;
            bool isError = _rowStatus[dataIndex] == StatusError;

            // Done rows get a light green background with grey text, error rows a light red
            // background with red text, and others white with black. UpdateGridRow uses the same
            // colours.
            row.DefaultCellStyle.BackColor = isDone ? Color.FromArgb(220, 255, 220) :
                isError ? Color.FromArgb(255, 220, 220) : Color.White;
            row.DefaultCellStyle.ForeColor = isDone ? Color.Gray :
                isError ? Color.Red : Color.Black;
        }
        /// <summary>
        /// Clears and refills the grid from the lists. The row count is the smaller of the two list
        /// lengths, so 5 rows with 3 statuses shows 3 rows. Each grid row's Tag is set to its data
        /// index, which is the link later handlers use.
        /// </summary>
        private void RenderList()
        {
            _grid.SuspendLayout();

            _grid.Rows.Clear();
            int count = System.Math.Min(_dataRows.Count, _rowStatus.Count);
            for (int i = 0; i < count; i++)
            {
                string[] row = _dataRows[i];
                // An empty row array gets a generated code, such as "thiep_3" for index 2.
                string ma = row.Length > 0 ? row[0] : $"thiep_{i + 1}";
                int status = _rowStatus[i];
                // Pending rows show an empty status cell.
                string stText = status == StatusDone ? "✅ Đã xuất" : status == StatusError ? "❌ Lỗi" : "";

                var cells = new System.Collections.Generic.List<object> { ma };
                for (int j = 1; j <= _columnCount; j++)
                    cells.Add(row.Length > j ? row[j] : "");
                cells.Add(stText);
                cells.Add("Tạo");
                cells.Add("Xóa");

                int gridRow = _grid.Rows.Add(cells.ToArray());
                _grid.Rows[gridRow].Tag = i;
            }

            _grid.ResumeLayout();
            UpdateTotalLabel();
        }

        /// <summary>
        /// Finds the single grid row whose Tag equals dataIndex with a linear scan, updates its
        /// status text and colours, then refreshes the totals. If no row matches, only the totals
        /// change.
        /// </summary>
        private void UpdateGridRow(int dataIndex)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if ((int)row.Tag! == dataIndex)
                {
                    int status = _rowStatus[dataIndex];
                    bool isDone = status == StatusDone;
                    bool isError = status == StatusError;

                    row.Cells["Status"].Value = isDone ? "✅ Đã xuất" : isError ? "❌ Lỗi" : "";
                    row.DefaultCellStyle.BackColor = isDone ? Color.FromArgb(220, 255, 220) :
                        isError ? Color.FromArgb(255, 220, 220) : Color.White;
                    row.DefaultCellStyle.ForeColor = isDone ? Color.Gray :
                        isError ? Color.Red : Color.Black;
                    break;
                }
            }
            UpdateTotalLabel();
        }

        /// <summary>
        /// Counts come from _rowStatus, not from the grid. Pending is the total minus done and
        /// error, so any other status value counts as pending. With 10 rows, 6 done and 1 error,
        /// pending is 3.
        /// </summary>
        private void UpdateTotalLabel()
        {
            int total = _rowStatus.Count;
            int done = _rowStatus.Count(s => s == StatusDone);
            int error = _rowStatus.Count(s => s == StatusError);
            int pending = total - done - error;

            _lblTotal.Text = "Tổng: " + total;
            _lblDone.Text = "  |  Đã xuất: " + done;
            _lblPending.Text = "  |  Chưa xuất: " + pending;
            _lblError.Text = error > 0 ? "  |  Lỗi: " + error : "  |  Lỗi: 0";

            _lblTotal.Left = 8;
            _lblDone.Left = 150;
            _lblPending.Left = 300;
            _lblError.Left = 470;
        }

        /// <summary>
        /// Splits on every invalid file-name or path character, joins the pieces with "_", trims
        /// spaces and underscores from both ends, then collapses runs of underscores. "A/B: C"
        /// becomes "A_B_ C", "x??y" becomes "x_y", and an empty string stays empty.
        /// </summary>
        private string SanitizeName(string input)
        {
            char[] invalid = System.IO.Path.GetInvalidFileNameChars()
                                .Concat(System.IO.Path.GetInvalidPathChars())
                                .Distinct()
                                .ToArray();

            string sanitized = string.Join("_", input.Split(invalid)).Trim().Trim('_');

            while (sanitized.Contains("__"))
                sanitized = sanitized.Replace("__", "_");

            return sanitized;
        }

        /// <summary>
        /// Joins the chosen parts with "_" in this order: code, column name1Idx, column name2Idx.
        /// Each part is sanitized and dropped if blank, and the sanitized code is used when no part
        /// survives. With ["A01","Nguyễn Văn A","Lớp 1"], the code on and name1Idx 1, the result is
        /// "A01_Nguyễn Văn A.jpg".
        /// </summary>
        private string BuildFileName(string[] row, string ma, bool useMa, int name1Idx, int name2Idx)
        {
            List<string> parts = new List<string>();

            if (useMa)
            {
                string sanitizedMa = SanitizeName(ma);
                if (!string.IsNullOrWhiteSpace(sanitizedMa))
                    parts.Add(sanitizedMa);
            }

            if (name1Idx > 0)
            {
                string raw = row.Length > name1Idx ? row[name1Idx] : "";
                string cleaned1 = SanitizeName(raw);
                if (!string.IsNullOrWhiteSpace(cleaned1))
                    parts.Add(cleaned1);
            }

            if (name2Idx > 0)
            {
                string raw = row.Length > name2Idx ? row[name2Idx] : "";
                string cleaned2 = SanitizeName(raw);
                if (!string.IsNullOrWhiteSpace(cleaned2))
                    parts.Add(cleaned2);
            }

            if (parts.Count == 0)
                parts.Add(SanitizeName(ma));

            return string.Join("_", parts) + ".jpg";
        }
        /// <summary>
        /// Runs three checks in order and returns true only if all pass. First, at least one naming
        /// part must be chosen. Second, when the code is used, rows with a blank code are marked as
        /// errors on the server and locally, then the batch stops. Third, duplicate file names
        /// trigger a warning the user can accept. Names are compared without the group subfolder
        /// that GetOutPath adds.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ValidateBeforeCreate(List<int> indices)
        {
            bool useMa = _chkUseMa.Checked;
            int name1Idx = _cmbName1.SelectedIndex;
            int name2Idx = _cmbName2.SelectedIndex;

            // Combo index 0 is "(Không chọn)", so this branch means nothing was chosen for the
            // name.
            if (!useMa && name1Idx == 0 && name2Idx == 0)
            {
                MessageBox.Show("Vui lòng chọn ít nhất 1 thành phần để đặt tên file!\n(Mã, Cột 1 hoặc Cột 2)",
                    "Chưa chọn tên file", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (useMa)
            {
                // Lấy những dòng thiếu mã
                var emptyMaRows = indices.Where(i => i >= 0 && i < _dataRows.Count &&
                    (_dataRows[i].Length == 0 || string.IsNullOrWhiteSpace(_dataRows[i][0]))).ToList();

                if (emptyMaRows.Count > 0)
                {
                    // Đánh dấu từng dòng lỗi trên DB và trên UI
                    foreach (int i in emptyMaRows)
                    {
                        // Only rows with a server id get the error status posted. The posts run
                        // one at a time and their responses are not read.
                        if (i >= 0 && i < _thiepIds.Count)
                        {
                            await ApiClient.PostAsync<ApiResponse>("api/thiep/updateTrangThai",
                                new { idThiep = _thiepIds[i], trangThai = StatusError });
                            _rowStatus[i] = StatusError;
                        }
                    }

                    // Several rows may have changed, so the whole grid is rebuilt rather than
                    // updated row by row.
                    RenderList();

                    await ApiClient.LogActionAsync("Xuất toàn bộ không hợp lệ",
                        $"Thiếu mã ở {emptyMaRows.Count} dòng: {string.Join(",", emptyMaRows)}");

                    MessageBox.Show($"Có {emptyMaRows.Count} dòng bị trống cột Mã!\nCác dòng này đã được đánh dấu lỗi.",
                        "Thiếu mã", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            // Kiểm tra trùng tên file
            List<string> duplicates = indices
                .Select(i =>
                {
                    string[] row = _dataRows[i];
                    // The fallback code is padded to three digits, so index 6 becomes "thiep_007".
                    // It only applies when the row array is empty.
                    string ma = row.Length > 0 ? row[0] : $"thiep_{i + 1:D3}";
                    return BuildFileName(row, ma, useMa, name1Idx, name2Idx).ToLower();
                })
                .GroupBy(f => f)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            if (duplicates.Count > 0)
            {
                // Shows up to five colliding names. The count in the message is the number of
                // distinct names that collide, not the number of rows.
                string msg = string.Join("\n", duplicates.Take(5));
                DialogResult result = MessageBox.Show(
                    $"Có {duplicates.Count} tên file bị trùng nhau!\nVí dụ:\n{msg}\n\nFile sau sẽ ghi đè file trước.\nBạn có muốn tiếp tục không?",
                    "Cảnh báo trùng tên", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                // The user's choice is logged before it is acted on.
                await ApiClient.LogActionAsync("Trùng tên file",
                    $"{duplicates.Count} tên trùng. Người dùng chọn: {(result == DialogResult.Yes ? "Tiếp tục" : "Hủy")}");

                if (result != DialogResult.Yes) return false;
            }

            return true;
        }

        /// <summary>
        /// With a grouping column, the file goes in a subfolder named after the sanitized cell, or
        /// "Khác" when that is blank. CreateDirectory does nothing if the folder already exists.
        /// With _groupByCol 2 and row[2] "Lớp 1", the path is OutputFolder\Lớp 1\A01.jpg. Rows
        /// shorter than the grouping column go straight into OutputFolder.
        /// </summary>
        private string GetOutPath(string[] row, string ma, bool useMa, int name1Idx, int name2Idx)
        {
            string fileName = BuildFileName(row, ma, useMa, name1Idx, name2Idx);

            if (_groupByCol >= 0 && row.Length > _groupByCol)
            {
                string folderName = SanitizeName(row[_groupByCol].Trim());
                if (string.IsNullOrWhiteSpace(folderName))
                    folderName = "Khác";

                string groupFolder = System.IO.Path.Combine(OutputFolder, folderName);
                System.IO.Directory.CreateDirectory(groupFolder);

                return System.IO.Path.Combine(groupFolder, fileName);
            }

            return System.IO.Path.Combine(OutputFolder, fileName);
        }
        /// <summary>
        /// Sends a GET to api/thiep/ping with a 5-second timeout. Any non-success status, timeout
        /// or other exception gives false. ApiUrl is joined to the route with no separator, so it
        /// must end with a slash.
        /// </summary>
        private async Task<bool> IsApiAvailableAsync()
        {
            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    var resp = await client.GetAsync(Properties.Settings.Default.ApiUrl + "api/thiep/ping");
                    return resp.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Checks run in this order: API reachable, background set, balance above zero, naming
        /// valid. Only then is the card rendered and recorded. As an async void handler, only
        /// exceptions raised inside the try block are caught and shown here.
        /// </summary>
        private async void CreateOne(int index)
        {
            // The async check is wrapped in Task.Run, and its bool result is awaited.
            bool apiOk = await System.Threading.Tasks.Task.Run(() => IsApiAvailableAsync());

            if (!apiOk)
            {
                MessageBox.Show("Không có kết nối mạng! Vui lòng kiểm tra lại.",
                    "Lỗi kết nối", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // With no background, ConfigForm is shown. On OK the "Tạo thiệp" tab is selected
            // through BeginInvoke, so the switch runs from the message queue after the dialog has
            // closed. No card is made on this click.
            if (_background == null)
            {
                using (ConfigForm cfg = new ConfigForm())
                {
                    if (cfg.ShowDialog(this) != DialogResult.OK) return;
                }

                BeginInvoke(new Action(() =>
                {
                    var tab = TopLevelControl!.Controls.OfType<TabControl>().FirstOrDefault();
                    foreach (TabPage tp in tab!.TabPages)
                    {
                        if (tp.Text == "Tạo thiệp")
                        {
                            tab.SelectedTab = tp;
                            break;
                        }
                    }
                }));
                return;
            }

            // Reads a fresh balance from the server, which also updates SessionManager.Token.
            int tokenConLai = await GetTokenConLaiAsync();
            if (tokenConLai <= 0)
            {
                await ApiClient.LogActionAsync("Hết token", $"Dòng {index}: không đủ token để tạo thiệp");
                MessageBox.Show("Hết token, không thể tạo thiệp!", "Hết token", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // With a single index the duplicate-name check cannot fire. Only the naming choice and
            // a blank code can stop it.
            if (!await ValidateBeforeCreate(new List<int> { index })) return;

            try
            {
                string[] row = _dataRows[index];

                string ma = row.Length > 0 ? row[0] : $"thiep_{index + 1:D3}";

                // Layers are cloned so the templates keep their own text. Layer idx gets
                // row[idx+1], and layers past the end of the row get empty text.
                List<TextLayer> cloned = _layerTemplates.Select((l, idx) =>
                {
                    TextLayer layer = l.Clone();
                    layer.Text = row.Length > idx + 1 ? row[idx + 1] : "";
                    return layer;
                }).ToList();

                string outPath = GetOutPath(row, ma, _chkUseMa.Checked, _cmbName1.SelectedIndex, _cmbName2.SelectedIndex);

                // The QR payload is the row code when QR is on, otherwise an empty string.
                string rowQrText = _useQr ? ma : "";
                using System.Drawing.Bitmap bgCopy = new System.Drawing.Bitmap(_background);
                // The pool-thread render reads these local copies of the background bitmap, QR
                // settings and fonts.
                System.Drawing.PointF qrPos = _qrPosition;
                int qrSize = _qrSize;
                System.Drawing.Text.PrivateFontCollection? privateFonts = _privateFonts;

                // Renders on a pool thread and waits for it to finish. Any exception it throws
                // lands in the catch below.
                await System.Threading.Tasks.Task.Run(() =>
                    ImageGenerator.GenerateOne(bgCopy, rowQrText, qrPos, qrSize, cloned, outPath, privateFonts, _showQrText,_fontNameToPath));

                bgCopy.Dispose();

                // The file is written before the server insert. A false result means the balance
                // was zero or the server refused the insert.
                bool ok = await InsertThiep(index);
                if (ok)
                {
                    // The row is marked done only after InsertThiep succeeds. The balance refresh
                    // comes next, so the point label reflects the new total.
                    _rowStatus[index] = StatusDone;
                    await UpdateTokenDisplayAsync();
                    UpdateGridRow(index);

                    // Explorer opens the root OutputFolder, even when the file went into a group
                    // subfolder.
                    if (MessageBox.Show("Đã tạo thiệp!\nMở thư mục?", "Hoàn thành",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        System.Diagnostics.Process.Start("explorer.exe", OutputFolder);
                }
                else
                {
                    await ApiClient.LogActionAsync("Hết token", $"Dòng {index}: tạo thất bại do hết token");
                    MessageBox.Show("Hết token, không thể tạo thiệp!", "Hết token", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // On any failure the row is marked as an error on the server and locally, but only
                // when it has a server id. The error is then logged and shown.
                if (index >= 0 && index < _thiepIds.Count)
                {
                    await ApiClient.PostAsync<ApiResponse>("api/thiep/updateTrangThai",
                        new { idThiep = _thiepIds[index], trangThai = StatusError });
                    if (index < _rowStatus.Count)
                    {
                        _rowStatus[index] = StatusError;
                        UpdateGridRow(index);
                    }
                }
                await ApiClient.LogActionAsync("Lỗi tạo thiệp", $"Dòng {index}: {ex.Message}");
                MessageBox.Show("Lỗi tạo thiệp:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uses the same connection and background checks as CreateOne, then asks for confirmation
        /// and builds the list of rows to process. It checks the balance covers them all and
        /// validates naming. The button is disabled, and CreateAllAsync runs behind a modal loading
        /// form.
        /// </summary>
        private async void BtnAll_Click(object? sender, EventArgs e)
        {
            bool apiOk = await System.Threading.Tasks.Task.Run(() => IsApiAvailableAsync());

            if (!apiOk)
            {
                MessageBox.Show("Không có kết nối mạng! Vui lòng kiểm tra lại.",
                    "Lỗi kết nối", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_background == null)
            {
                using (ConfigForm cfg = new ConfigForm())
                {
                    if (cfg.ShowDialog(this) != DialogResult.OK) return;
                }
                BeginInvoke(new Action(() =>
                {
                    var tab = TopLevelControl!.Controls.OfType<TabControl>().FirstOrDefault();
                    foreach (TabPage tp in tab!.TabPages)
                    {
                        if (tp.Text == "Tạo thiệp")
                        {
                            tab.SelectedTab = tp;
                            break;
                        }
                    }
                }));
                return;
            }

            if (MessageBox.Show("Bạn có chắc muốn tạo toàn bộ?", "Xác nhận",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Starts with every row that has a status entry: pending, done and error alike.
            var pending = Enumerable.Range(0, _dataRows.Count)
                            .Where(i => i < _rowStatus.Count).ToList();

            // If any row is already done, the user chooses. No drops done rows from the run; Yes
            // keeps them, so they are rendered and sent through InsertThiep again.
            bool hasDone = pending.Any(i => _rowStatus[i] == StatusDone);
            if (hasDone)
            {
                DialogResult overwrite = MessageBox.Show(
                    "Có những mã đã được tạo trước đó.\nBạn có muốn tạo lại những mã đã tạo không?",
                    "Xác nhận",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (overwrite == DialogResult.No)
                    pending = pending.Where(i => _rowStatus[i] != StatusDone).ToList();
            }
            // The balance is compared with one per row. With 40 rows and 35 points, the run is
            // refused before any file is made.
            int tokenConLai = await GetTokenConLaiAsync();
            if (tokenConLai < pending.Count)
            {
                await ApiClient.LogActionAsync("Hết token", $"Xuất toàn bộ: cần {pending.Count}, hiện có {tokenConLai}");
                 MessageBox.Show(
                    "Số điểm hiện tại không đủ để tạo toàn bộ thiệp.\nCần: " + pending.Count + " điểm\nHiện có: " + tokenConLai + " điểm",
                    "Không đủ điểm",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            if (!await ValidateBeforeCreate(pending)) return;

            // The cast assumes the sender is btnAll, the only control wired to this handler.
            Button btn = (Button)sender!;
            btn.Enabled = false;
            btn.Text = "Đang tạo...";

            using (LoadingForm loading = new LoadingForm("Đang tạo thiệp, vui lòng chờ..."))
            {
                // The task is started before ShowDialog. It runs until its first await, and the
                // dialog's message loop then drives its continuations. CreateAllAsync's finally
                // block closes the form, which releases ShowDialog, and the await surfaces any
                // exception.
                var task = CreateAllAsync(pending, btn, loading);
                loading.ShowDialog(this);
                await task;
            }
        }

        /// <summary>
        /// The naming choices are read once, so changing them during the run has no effect. The
        /// loop checks the balance before each row and stops early when it reaches zero. A failing
        /// row is caught, marked and logged without ending the loop. The grid is rebuilt only after
        /// the loop, so rows change on screen when the run ends.
        /// </summary>
        private async Task CreateAllAsync(List<int> pending, Button btn, LoadingForm loading)
        {
            try
            {
                bool useMa = _chkUseMa.Checked;
                int name1Idx = _cmbName1.SelectedIndex;
                int name2Idx = _cmbName2.SelectedIndex;

                for (int idx = 0; idx < pending.Count; idx++)
                {
                    int i = pending[idx];

                    // This is one balance request per row, on top of the one InsertThiep makes.
                    if (await GetTokenConLaiAsync() <= 0)
                    {
                        await ApiClient.LogActionAsync("Hết token",
                            $"Xuất toàn bộ: dừng giữa chừng, còn {pending.Count - idx} dòng chưa xử lý");
                        // Rows after the stop point are not touched and keep their earlier status.
                        break;
                    }

                    try
                    {
                        string[] row = _dataRows[i];
                        string ma = row.Length > 0 ? row[0] : $"thiep_{i + 1:D3}";

                        List<TextLayer> cloned = _layerTemplates.Select((l, j) =>
                        {
                            TextLayer layer = l.Clone();
                            layer.Text = row.Length > j + 1 ? row[j + 1] : "";
                            return layer;
                        }).ToList();

                        string outPath = GetOutPath(row, ma, useMa, name1Idx, name2Idx);

                        // This render reads the _background field directly rather than a per-row
                        // copy.
                        await System.Threading.Tasks.Task.Run(() =>
                            ImageGenerator.GenerateOne(_background!, _useQr ? ma : "", _qrPosition, _qrSize, cloned, outPath, _privateFonts, _showQrText,_fontNameToPath));
                      // A true result from InsertThiep marks the row done; a false result marks it
                      // as an error in the local list.
                      _rowStatus[i] = await InsertThiep(i) ? StatusDone : StatusError;
                    }
                    catch (Exception ex)
                    {
                        // An exception also posts the error status to the server when the row has
                        // an id. Rows without one keep their previous status.
                        if (i < _thiepIds.Count)
                        {
                            await ApiClient.PostAsync<ApiResponse>("api/thiep/updateTrangThai",
                                new { idThiep = _thiepIds[i], trangThai = StatusError });
                            _rowStatus[i] = StatusError;
                        }
                        await ApiClient.LogActionAsync("Lỗi tạo thiệp (xuất toàn bộ)", $"Dòng {i}: {ex.Message}");
                    }
                }

                // The summary counts over all selected rows, including any skipped after an early
                // stop, which still hold their earlier status.
                int done = pending.Count(i => _rowStatus[i] == StatusDone);
                int error = pending.Count(i => _rowStatus[i] == StatusError);
                await ApiClient.LogActionAsync("Xuất thiệp toàn bộ",
                    $"Tổng: {pending.Count}, Thành công: {done}, Lỗi: {error}");

                RenderList();
                await UpdateTokenDisplayAsync();
            }
            finally
            {
                // Đóng LoadingForm chắc chắn dù có lỗi hay không
                if (!loading.IsDisposed)
                {
                    loading.AllowClose = true;
                    if (loading.InvokeRequired)
                        loading.Invoke(new Action(() => loading.Close()));
                    else
                        loading.Close();
                }

                btn.Enabled = true;
                btn.Text = "Xuất thiệp toàn bộ";

                // Reads the cached balance, which the UpdateTokenDisplayAsync call at the end of
                // the try block refreshed unless the run threw before reaching it.
                if (SessionManager.Token <= 0)
                {
                    await ApiClient.LogActionAsync("Hết token", "Xuất toàn bộ: user hết token sau khi xử lý xong");
                    using (HetTokenForm frm = new HetTokenForm("Bạn đã hết số điểm..."))
                    {
                        if (frm.ShowDialog(this) == DialogResult.OK)
                        {
                            var tab = TopLevelControl!.Controls.OfType<TabControl>().FirstOrDefault();
                            if (tab != null)
                            {
                                foreach (TabPage tp in tab.TabPages)
                                {
                                    if (tp.Text.Contains("Liên hệ"))
                                    {
                                        tab.SelectedTab = tp;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else if (MessageBox.Show(
                    "Hoàn thành!\nMở thư mục?",
                    "Xong",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) ==
                    DialogResult.Yes)
                {
                    System.Diagnostics.Process.Start("explorer.exe", OutputFolder);
                }
            }
        }
        /// <summary>
        /// The server delete comes first. Only on success is the same index removed from all three
        /// lists, which keeps them aligned. RenderList then gives the remaining rows new Tags from
        /// 0. A data index with no server id returns silently.
        /// </summary>
        private async void DeleteOne(int dataIndex, int rowIndex)
        {
            try
            {
                if (dataIndex < 0 || dataIndex >= _thiepIds.Count) return;
                long idThiep = _thiepIds[dataIndex];

                ApiResponse? resp = await ApiClient.PostAsync<ApiResponse>(
                    "api/thiep/deleteThiep",
                    new { idThiep = idThiep, idUser = SessionManager.IdUser, nguoiThaoTac = Environment.MachineName });

                if (resp?.Success == true)
                {
                    _dataRows.RemoveAt(dataIndex);
                    _thiepIds.RemoveAt(dataIndex);
                    _rowStatus.RemoveAt(dataIndex);
                    RenderList();
                    UpdateTotalLabel();
                }
                else
                {
                    MessageBox.Show("Xóa thất bại!", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi kết nối API!\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Needs two separate confirmations. It then asks the server to delete all of this user's
        /// cards and, on success only, clears the three lists and the grid.
        /// </summary>
        private async void BtnDeleteAll_Click(object? sender, EventArgs e)
        {
            if (MessageBox.Show("Bạn có chắc muốn xoá toàn bộ thiệp?", "Xác nhận lần 1",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            if (MessageBox.Show("Thao tác này không thể hoàn tác!\nBạn có chắc chắn không?", "Xác nhận lần 2",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            try
            {
                ApiResponse? resp = await ApiClient.PostAsync<ApiResponse>(
                    "api/thiep/deleteAllThiep",
                    new { idUser = SessionManager.IdUser , nguoiThaoTac = Environment.MachineName});

                if (resp?.Success == true)
                {
                    _dataRows.Clear();
                    _thiepIds.Clear();
                    _rowStatus.Clear();
                    _grid.Rows.Clear();
                    UpdateTotalLabel();
                    MessageBox.Show("Đã xoá toàn bộ thiệp!", "Hoàn thành", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Xoá thất bại!", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi kết nối API!\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Checks the balance again, then posts insertDonLe with the row's server id. Only a
        /// successful insert is followed by a done status update, and that update's response is not
        /// checked. It returns false for no balance or an unsuccessful insert, and needs an id at
        /// dataIndex.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> InsertThiep(int dataIndex)
        {
            int tokenConLai = await GetTokenConLaiAsync();
            if (tokenConLai <= 0) return false; 

            long idThiep = _thiepIds[dataIndex];

            // Lỗi mạng/máy chủ ném lên người gọi: dòng được đánh dấu lỗi (không báo nhầm là hết token)
            ApiResponse? resp = await ApiClient.PostAsync<ApiResponse>(
                "api/thiep/insertDonLe",
                new { idUser = SessionManager.IdUser, idThiep = idThiep });

            if (resp?.Success != true) return false;

            await ApiClient.PostAsync<ApiResponse>("api/thiep/updateTrangThai",
                new { idThiep = idThiep, trangThai = StatusDone });

            return true;
        }

        /// <summary>
        /// Returns the server balance and caches it in SessionManager.Token. An unsuccessful
        /// response gives 0 and leaves the cache alone. An exception shows its full text and also
        /// gives 0, so callers treat a failed request like an empty balance.
        /// </summary>
        private async Task<int> GetTokenConLaiAsync()
        {
            try
            {
                TokenResponse? resp = await ApiClient.GetAsync<TokenResponse>(
                    $"api/thiep/getToken?idUser={SessionManager.IdUser}");
                if (resp?.Success == true)
                {
                    SessionManager.Token = resp.Token; 
                    return resp.Token;
                }
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return 0;
            }
        }

        // Gọi hàm này mỗi khi cần refresh token
        public async Task UpdateTokenDisplayAsync()
        {
            // Below 100 the balance shows in red, otherwise in green. For example, 99 shows red
            // and 1500 shows green as "1,500" with the culture's separator.
            int token = await GetTokenConLaiAsync();
            _lblPoint.Text = token.ToString("#,##0");
            _lblPoint.ForeColor = token < 100 ? Color.Red : Color.Green;
        }
    }
}
