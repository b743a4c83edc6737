/*
 * Provides part of the main form: a random-code generator tab that writes unique codes to an Excel
 * sheet, the list of text-layer editors that feed the preview, a ping of the server API, and the
 * handlers for picking a background, importing an Excel file and batch-rendering cards. Layer
 * edits flow through OnLayerChanged into RefreshPreview, which pushes the QR settings and
 * _textLayers into the preview control. An Excel import is checked locally for duplicate and
 * malformed codes, posted to the server, and only stored in _excelData on success.
 * btnGenerate_Click then snapshots the background, data and layers and renders them on a worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClosedXML.Excel;
using ZXing;
using ZXing.Common;
using ZXing.Windows.Compatibility;

namespace ThiepGenerator
{
    public partial class MainForm
    {
        // ============================================================
        // Tạo mã ngẫu nhiên
        // ============================================================
        private void BuildRandomCodeTool(TabPage tab)
        {
            // Outer panel fills the tab and scrolls, so the fixed 640x580 card stays reachable
            // when the tab is smaller than the card.
            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(248, 248, 252)
            };

            float dpiScale;
            // Fonts below are divided by this factor, which is 1 at 120 DPI. At 96 DPI it is 0.8,
            // so a 10pt label becomes 12.5pt; at 144 DPI it is 1.2, so 10pt becomes about 8.33pt.
            using (Graphics g = CreateGraphics()) dpiScale = g.DpiX / 120f;

            var card = new Panel
            {
                BackColor = Color.White,
                Left = 20, Top = 20, Width = 640, Height = 580,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // Paints a white rounded body with a light grey outline. The Region set below clips
            // the corners that the painting leaves outside the path.
            card.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var path = RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 12))
                {
                    e.Graphics.FillPath(Brushes.White, path);
                    using (var pen = new Pen(Color.FromArgb(230, 230, 235), 1.5f))
                        e.Graphics.DrawPath(pen, path);
                }
            };
            // The region is built from the literal 640x580 size, so it must change together with
            // the card's Width and Height.
            card.Region = new Region(RoundedRect(new Rectangle(0, 0, 640, 580), 12));

            var lblIcon = new Label
            {
                Text = "🎲", Font = new Font("Segoe UI Emoji", 20f / dpiScale), AutoSize = true,
                Location = new Point(24, 20)
            };
            var lblTitle = new Label
            {
                Text = "Tạo mã ngẫu nhiên", Font = new Font("Segoe UI", 14f / dpiScale, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30), AutoSize = true, Location = new Point(100, 28)
            };
            var lblBar = new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                Location = new Point(24, 68), Size = new Size(580, 2),
                ForeColor = Color.FromArgb(230, 230, 235)
            };

            var lblSo = new Label
            {
                Text = "Số ký tự:", Font = new Font("Segoe UI", 10f / dpiScale, FontStyle.Bold),
                AutoSize = true, Location = new Point(24, 88), ForeColor = Color.FromArgb(50, 50, 60)
            };
            var cmbSoKyTu = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(180, 84), Width = 130,
                Font = new Font("Segoe UI", 10f / dpiScale)
            };
            // Items are boxed ints from 2 to 20. Assigning the boxed 5 selects the matching item,
            // and the later cast (int)SelectedItem relies on these items being ints.
            for (int i = 2; i <= 20; i++) cmbSoKyTu.Items.Add(i);
            cmbSoKyTu.SelectedItem = 5;

            int yChar = 140;
            var checkboxes = new List<CheckBox>();
            // The order of these tuples fixes the order of the checkboxes list. The click handler
            // reads index 0 as digits, 1 as lowercase, 2 as uppercase and 3 as special characters.
            foreach (var (badge, label, defaultChecked, badgeColor) in new[]
            {
                ("123", "Số (0-9)",                      true,  Color.FromArgb(220, 53, 69)),
                ("abc", "Chữ thường (a-z)",              true,  Color.FromArgb(220, 53, 69)),
                ("ABC", "Chữ hoa (A-Z)",                 true,  Color.FromArgb(220, 53, 69)),
                ("!@#", "Ký tự đặc biệt (!@#$%^&*_-=+)", false, Color.FromArgb(220, 53, 69)),
            })
            {
                var cb = new CheckBox
                {
                    Checked = defaultChecked, AutoSize = true,
                    Location = new Point(24, yChar + 2), Width = 20,
                    FlatStyle = FlatStyle.Flat
                };
                var lblBadge = new Label
                {
                    Text = badge,
                    Font = new Font("Segoe UI", 8f / dpiScale, FontStyle.Bold),
                    ForeColor = Color.White, BackColor = badgeColor,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Location = new Point(50, yChar), Size = new Size(38, 22)
                };
                var lblDesc = new Label
                {
                    Text = label, Font = new Font("Segoe UI", 10f / dpiScale), AutoSize = true,
                    Location = new Point(96, yChar + 2), ForeColor = Color.FromArgb(50, 50, 60)
                };
                card.Controls.AddRange(new Control[] { cb, lblBadge, lblDesc });
                checkboxes.Add(cb);
                // Each row is 46px apart. With four rows, yChar takes the values 140, 186, 232 and
                // 278, and ends at 324 for the controls placed below.
                yChar += 46;
            }

            var lblSoMa = new Label
            {
                Text = "Số mã cần tạo:", Font = new Font("Segoe UI", 10f / dpiScale, FontStyle.Bold),
                AutoSize = true, Location = new Point(24, yChar + 10), ForeColor = Color.FromArgb(50, 50, 60)
            };
            // The 1 to 10000 range matches the check in the click handler, which shows a message
            // and returns when the count is outside it.
            var nudSoMa = new NumericUpDown
            {
                Minimum = 1, Maximum = 10000, Value = 1000,
                Location = new Point(180, yChar + 7), Width = 130,
                Font = new Font("Segoe UI", 10f / dpiScale)
            };
            var lblLimit = new Label
            {
                Text = "*** Tối đa 10.000 mã mỗi lần xuất",
                Font = new Font("Segoe UI", 9f / dpiScale, FontStyle.Italic), ForeColor = Color.FromArgb(220, 53, 69),
                AutoSize = true, Location = new Point(24, yChar + 50)
            };

            var btnExport = new Button
            {
                Text = "⬇  Xuất Excel", Location = new Point(24, yChar + 85),
                Size = new Size(180, 46),
                BackColor = Color.FromArgb(220, 53, 69), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11f / dpiScale, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnExport.FlatAppearance.BorderSize = 0;
            // The rounded region has the same 180x46 size as the button and cuts its corners.
            btnExport.Region = new Region(RoundedRect(new Rectangle(0, 0, 180, 46), 8));

            btnExport.Click += (s, e) =>
            {
                // Values are read at click time, so changes made after the tab is built are used.
                int soKyTu = (int)cmbSoKyTu.SelectedItem;
                int soMa = (int)nudSoMa.Value;
                bool chkSo = checkboxes[0].Checked, chkChu = checkboxes[1].Checked,
                     chkHoa = checkboxes[2].Checked, chkDacBiet = checkboxes[3].Checked;

                if (soMa <= 0 || soMa > 10000) { MessageBox.Show("Số mã phải từ 1 đến 10.000!"); return; }

                // The pool is built only from the ticked groups: 10 digits, 26 lowercase and 26
                // uppercase letters give 62 characters by default, and the special group adds 12
                // more.
                string charset = "";
                if (chkSo) charset += "0123456789";
                if (chkChu) charset += "abcdefghijklmnopqrstuvwxyz";
                if (chkHoa) charset += "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                if (chkDacBiet) charset += "!@#$%^&*-_=+";
                // The pool can only be empty when no box is ticked, and then nothing is generated.
                if (string.IsNullOrWhiteSpace(charset)) { MessageBox.Show("Vui lòng chọn ít nhất 1 loại ký tự!"); return; }

                // The HashSet drops repeated strings, so the set holds only distinct codes.
                var codes = new HashSet<string>();
                // Attempts are capped at 50 per requested code so that small spaces cannot loop
                // forever. For example, 2 characters from digits only allow 100 codes, so asking
                // for 1000 stops after 50000 tries with at most 100 codes.
                int maxTry = soMa * 50, tried = 0;
                while (codes.Count < soMa && tried++ < maxTry)
                {
                    var arr = new char[soKyTu];
                    // RandomNumberGenerator.GetInt32 returns a cryptographically random index from
                    // 0 up to charset.Length minus 1, and each position is chosen independently.
                    for (int i = 0; i < soKyTu; i++) arr[i] = charset[RandomNumberGenerator.GetInt32(charset.Length)];
                    codes.Add(new string(arr));
                }
                // A short result is reported and the export is abandoned entirely. Partial sets
                // are never saved.
                if (codes.Count < soMa) { MessageBox.Show($"Chỉ tạo được {codes.Count}/{soMa} mã (do giới hạn ký tự)."); return; }

                using var save = new SaveFileDialog
                {
                    Filter = "Excel|*.xlsx",
                    FileName = $"RandomCodes_{DateTime.Now:yyyyMMddHHmmss}.xlsx"
                };
                // Cancelling the save dialog discards the generated codes without a message.
                if (save.ShowDialog() != DialogResult.OK) return;

                try
                {
                    using (var wb = new XLWorkbook())
                    {
                        var ws = wb.Worksheets.Add("DuLieu");
                        // Row 1 holds the header, so the codes fill rows 2 through Count+1 of
                        // column 1.
                        ws.Cell(1, 1).Value = "Code";
                        int row = 2;
                        foreach (var code in codes) { ws.Cell(row, 1).Value = code; row++; }
                        ws.Column(1).AdjustToContents();
                        wb.SaveAs(save.FileName);
                        MessageBox.Show($"Đã xuất {codes.Count} mã!", "Hoàn thành");
                        // The workbook is saved before the file is opened with its associated
                        // application. Both steps are inside the try, so an error opening the file
                        // is also reported as an export error.
                        Process.Start(new ProcessStartInfo { FileName = save.FileName, UseShellExecute = true });
                    }
                }
                catch (Exception ex) { MessageBox.Show("Lỗi export Excel:\n" + ex.Message); }
            };

            // Checkbox rows were added to the card inside the loop; these are the remaining fixed
            // controls.
            card.Controls.AddRange(new Control[] { lblIcon, lblTitle, lblBar, lblSo, cmbSoKyTu, lblSoMa, nudSoMa, lblLimit, btnExport });
            scroll.Controls.Add(card);
            tab.Controls.Add(scroll);
        }

        // ============================================================
        // Layer controls
        // ============================================================
        private void OnDragIndexChanged(object sender, int dragIndex)
        {
            // Highlights only the control whose index equals dragIndex. An index that matches no
            // control, such as -1, clears every highlight.
            for (int i = 0; i < _layerControls.Count; i++)
                _layerControls[i].SetHighlight(i == dragIndex);
        }

        /// <summary>
        /// Replaces every layer editor and TextLayer with count fresh ones, taking fonts, colour,
        /// position and case from savedLayers by index where an entry exists. Entries beyond count
        /// are ignored, and layers beyond the saved list get defaults.
        /// </summary>
        private void RebuildLayers(int count, List<TextLayerData>? savedLayers = null)
        {
            // While this flag is set, LayerChanged events still refresh the preview but do not
            // schedule a state save. This keeps the rebuild itself from overwriting the saved
            // layout.
            _isRebuilding = true;
            foreach (var lc in _layerControls)
            {
                // The handler is detached before disposal so that disposed controls cannot call
                // back into the form.
                lc.LayerChanged -= OnLayerChanged;
                flowLayers.Controls.Remove(lc);
                lc.Dispose();
            }
            _layerControls.Clear();
            _textLayers.Clear();

            for (int i = 0; i < count; i++)
            {
                var saved = savedLayers != null && i < savedLayers.Count ? savedLayers[i] : null;
                var style = FontStyle.Regular;
                if (saved?.Bold == true) style |= FontStyle.Bold;
                if (saved?.Italic == true) style |= FontStyle.Italic;
                if (saved?.Underline == true) style |= FontStyle.Underline;

                // The text is always the placeholder Cột{i+1}, even when saved data exists. The
                // default position stacks layers 120px apart, so layer index 2 starts at (100,
                // 440).
                var layer = new TextLayer
                {
                    Text = $"Cột{i + 1}",
                    FontName = saved?.FontName ?? "Arial",
                    FontSize = saved?.FontSize ?? 40,
                    FontStyle = style,
                    FontColor = saved != null ? Color.FromArgb(saved.ColorArgb) : Color.Black,
                    Position = saved != null ? new PointF(saved.PosX, saved.PosY) : new PointF(100, 200 + i * 120),
                    TextCase = saved?.TextCase ?? 0
                };
                _textLayers.Add(layer);

                var ctrl = new TextLayerControl { Width = flowLayers.ClientSize.Width - 30 };
                // Init runs before the font list is filled and before ApplySavedState, so the
                // saved font can be chosen from a list that already contains the private and
                // mapped fonts.
                ctrl.Init(i, layer, _privateFonts);
                foreach (FontFamily ff in _privateFonts.Families) ctrl.AddFontToList(ff.Name);
                foreach (var kv in _fontNameToPath) ctrl.AddFontToList(kv.Key, kv.Key);
                ctrl.ApplySavedState();
                ctrl.LayerChanged += OnLayerChanged;
                _layerControls.Add(ctrl);
                flowLayers.Controls.Add(ctrl);
            }

            // Chỉ hiện nút thêm font khi có ít nhất 1 layer
            if (count > 0)
                btnAddFont.Visible = true;
            else
                btnAddFont.Visible = false;

            // The flag is cleared before the single RefreshPreview that shows the rebuilt layers.
            _isRebuilding = false;
            RefreshPreview();
        }

        /// <summary>
        /// Every layer edit redraws the preview. Saving is scheduled only outside a rebuild.
        /// </summary>
        private void OnLayerChanged(object sender, EventArgs e)
        {
            RefreshPreview();
            if (!_isRebuilding) ScheduleSaveLayerState();
        }

        // ============================================================
        // API check
        // ============================================================
        private async Task<bool> IsApiAvailableAsync()
        {
            try
            {
                // With a 5 second timeout, any failure (timeout, DNS, connection or exception)
                // yields false rather than throwing. A non-success status also yields false.
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                // The ping path is appended directly to ApiUrl, so the setting must end with a
                // slash.
                var response = await client.GetAsync(Properties.Settings.Default.ApiUrl + "api/thiep/ping");
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        // ============================================================
        // Preview
        // ============================================================
        private void RefreshPreview()
        {
            // QR text under the code is shown only when the QR is enabled and the second style is
            // chosen. With the QR disabled, empty content is passed.
            preview.QrSize = (int)nudQrSize.Value;
            preview.ShowQrText = chkShowQr.Checked && cmbQrStyle.SelectedIndex == 1;
            string content = chkShowQr.Checked ? txtNoiDung.Text : "";
            preview.Refresh(content, _textLayers);
        }

        // ============================================================
        // Events
        // ============================================================
        private void btnBackground_Click(object sender, EventArgs e)
        {
            using var ofd = new OpenFileDialog { Filter = "Image|*.jpg;*.jpeg;*.png;*.bmp|All|*.*" };
            if (ofd.ShowDialog() != DialogResult.OK) return;

            // Kiểm tra chiều cao ảnh
            using (var img = Image.FromFile(ofd.FileName))
            {
                // The file is opened once to check its height and disposed. An image shorter than
                // 500px is rejected and the current background is kept.
                if (img.Height < 500)
                {
                    MessageBox.Show("Ảnh phải có chiều cao tối thiểu 500px.", "Thông báo",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // The previous background is disposed before it is replaced, since
            // preview.SetBackground then receives the new image.
            _background?.Dispose();
            _background = Image.FromFile(ofd.FileName);
            btnBackground.Text = Path.GetFileName(ofd.FileName);
            preview.SetBackground(_background);
            btnBackground.Text = "➕ Chọn mẫu khác";
            RefreshPreview();
        }

        /// <summary>
        /// The import runs only when a user id is set and the server answers its ping. With IdUser
        /// equal to 0, the handler just switches to the _tabDanhSach tab.
        /// </summary>
        private async void btnExcel_Click(object sender, EventArgs e)
        {
            if (SessionManager.IdUser == 0)
            {
                if (_tabDanhSach.Parent is TabControl tc) tc.SelectedTab = _tabDanhSach;
                return;
            }

            bool apiOnline = await Task.Run(() => IsApiAvailableAsync());
            if (!apiOnline)
            {
                MessageBox.Show("Không có kết nối mạng! Vui lòng kiểm tra lại.",
                    "Lỗi kết nối", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using var dlg = new OpenFileDialog { Filter = "Excel|*.xls;*.xlsx" };
            if (dlg.ShowDialog() != DialogResult.OK) return;

            using var loading = new LoadingForm("Đang import Excel, vui lòng chờ...");
            // The import runs synchronously until its first await. If it is still pending, the
            // loading form is shown modally while the import continues on the UI message loop. Its
            // finally block closes the form, which ends ShowDialog, and the following await
            // observes the finished task.
            var importTask = ImportExcelAsync(dlg.FileName, loading);
            if (!importTask.IsCompleted) loading.ShowDialog(this);
            await importTask;
        }

        /// <summary>
        /// Reads up to columnCount columns off the UI thread, then rejects the file when
        /// first-column codes repeat or contain disallowed characters. It posts all rows to the
        /// server and, on success, makes them the current data for the list and data panels.
        /// </summary>
        private async Task ImportExcelAsync(string fileName, LoadingForm loading)
        {
            int columnCount = (int)cmbFieldCount.SelectedItem;
            
            try
            {
                lblExcelInfo.Text = "Đang tải...";
                lblExcelInfo.ForeColor = Color.Gray;

                var importedRows = await Task.Run(() => ExcelReader.Read(fileName, columnCount));

                // Codes are trimmed and compared ignoring case, and blank codes are skipped.
                // RowNumber is the list index plus 2, which reports the first data row as sheet
                // row 2. For example, "ab" at index 0 and "AB" at index 3 are reported as rows 2,
                // 5.
                var duplicateRows = importedRows
                    .Select((r, index) => new
                    {
                        MaQR = r.Length > 0 ? r[0].Trim() : "",
                        RowNumber = index + 2
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.MaQR))
                    .GroupBy(x => x.MaQR, StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1)
                    .Select(g => new
                    {
                        MaQR = g.Key,
                        Rows = string.Join(", ", g.Select(x => x.RowNumber))
                    })
                    .ToList();

                if (duplicateRows.Count > 0)
                {
                    // At most 10 duplicate groups are listed in the message, and nothing is sent
                    // to the server.
                    string detail = string.Join("\n", duplicateRows.Take(10)
                        .Select(x => $"- {x.MaQR}: dòng {x.Rows}"));

                    lblExcelInfo.Text = "";

                    MessageBox.Show(
                        "Không thể import vì file Excel có mã bị trùng ở cột đầu tiên:\n\n" + detail,
                        "Trùng mã trong Excel",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return;
                }

                // Bước 2: Kiểm tra mã có chứa ký tự đặc biệt không (chỉ cho phép chữ, số, -, _)
                var invalidCharRows = importedRows
                    .Select((r, index) => new
                    {
                        MaQR = r.Length > 0 ? r[0].Trim() : "",
                        RowNumber = index + 2
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.MaQR) 
                             && !System.Text.RegularExpressions.Regex.IsMatch(x.MaQR, @"^[a-zA-Z0-9\-_]+$"))
                    .ToList();

                if (invalidCharRows.Count > 0)
                {
                    lblExcelInfo.Text = "";
                    MessageBox.Show(
                        "Không thể import vì có mã QR chứa ký tự đặc biệt không hợp lệ.\n" +
                        "Chỉ chấp nhận chữ, số, dấu '-' và '_'.",
                        "Mã QR không hợp lệ",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return;
                }

                // Each row becomes a code plus five value fields. Cells beyond the row's length
                // become empty strings, so every item has all six properties.
                var batchItems = importedRows.Select(r =>
                    new
                    {
                        MaQR = r.Length > 0 ? r[0] : "",
                        GiaTri1 = r.Length > 1 ? r[1] : "",
                        GiaTri2 = r.Length > 2 ? r[2] : "",
                        GiaTri3 = r.Length > 3 ? r[3] : "",
                        GiaTri4 = r.Length > 4 ? r[4] : "",
                        GiaTri5 = r.Length > 5 ? r[5] : ""
                    }).ToList();

                var response = await ApiClient.PostAsync<ApiResponse>("api/thiep/insertThiepBatch",
                    new { IdNguoiDung = SessionManager.IdUser, Items = batchItems });

                if (response?.Success == true)
                {
                    // _excelData and the panels are updated only after the server accepts the
                    // batch. A failed import keeps the previous data.
                    _excelData = importedRows;
                    lblExcelInfo.Text = $"{importedRows.Count} dòng";
                    lblExcelInfo.ForeColor = Color.Green;
                    btnExcel.Text = Path.GetFileName(fileName);

                    _thiepListPanel.SetExcelFilePath(fileName);
                    _dataPanel.SetExcelFilePath(fileName);
                    _dataPanel.LoadData(_excelData, columnCount);

                    if (_tabDanhSach.Parent is TabControl tc) tc.SelectedTab = _tabDanhSach;
                }
                else
                {
                    lblExcelInfo.Text = "";
                    string msg = response?.Message ?? "Import thất bại!";
                    // For OVER_LIMIT, the loading form is closed first so the HetTokenForm dialog
                    // is not shown behind it. On OK, the first tab whose text contains "Liên hệ"
                    // is selected.
                    if (response != null && response.Code == "OVER_LIMIT")
                    {
                        loading.AllowClose = true;
                        if (loading.InvokeRequired) loading.Invoke(() => loading.Close());
                        else loading.Close();

                        using var hetTokenDlg = new HetTokenForm(msg);
                        if (hetTokenDlg.ShowDialog(this) == DialogResult.OK)
                        {
                            if (_tabDanhSach.Parent is TabControl tc)
                            {
                                foreach (TabPage tp in tc.TabPages)
                                {
                                    if (tp.Text.Contains("Liên hệ"))
                                    {
                                        tc.SelectedTab = tp;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(msg, "Không thể import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                lblExcelInfo.Text = "Lỗi import!";
                lblExcelInfo.ForeColor = Color.Red;
                MessageBox.Show("Lỗi đọc/lưu Excel:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (!loading.IsDisposed)
                {
                    // AllowClose is set to true before every Close of the loading form. Invoke is
                    // used when called off its UI thread.
                    loading.AllowClose = true;
                    if (loading.InvokeRequired) loading.Invoke(() => loading.Close());
                    else loading.Close();
                }
            }
        }

        private void btnFolder_Click(object sender, EventArgs e)
        {
            // The dialog starts at the current folder, and cancelling keeps _outputFolder
            // unchanged.
            using var dlg = new FolderBrowserDialog { SelectedPath = _outputFolder };
            if (dlg.ShowDialog() == DialogResult.OK)
                _outputFolder = dlg.SelectedPath;
        }

        private void txtQr_TextChanged(object sender, EventArgs e)
        {
            RefreshPreview();
        }

        /// <summary>
        /// Requires a background and at least one data row, then renders all cards on a worker
        /// thread from snapshots. The UI can keep changing while generation runs without affecting
        /// the output.
        /// </summary>
        private async void btnGenerate_Click(object sender, EventArgs e)
        {
            if (_background == null) { MessageBox.Show("Vui lòng chọn hình nền!", "Thiếu hình nền", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_excelData.Count == 0) { MessageBox.Show("Vui lòng chọn file Excel!", "Thiếu dữ liệu", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // The bitmap copy, the data list copy and the cloned layers are what the worker uses.
            // The copy is disposed in finally once the task has finished.
            var bgCopy    = new Bitmap(_background);
            var dataSnapshot  = _excelData.ToList();
            var layerSnap     = _textLayers.Select(l => l.Clone()).ToList();
            var qrPos         = preview.QrPosition;
            int qrSize        = (int)nudQrSize.Value;
            string outFolder  = _outputFolder;
            bool useQr        = chkShowQr.Checked;
            // The progress handler ignores reports, so no progress is shown.
            var progress      = new Progress<int>(v => { });
            var results = new List<string>();

            try
            {
                results = await Task.Run(() =>
                    ImageGenerator.GenerateBatchFromData(bgCopy, qrPos, qrSize, layerSnap, dataSnapshot, outFolder, progress, _privateFonts, useQr));
            }
            catch (Exception ex) { MessageBox.Show("Lỗi:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { bgCopy.Dispose(); }

            // After an exception, results stays empty and the method returns after the error
            // message, without the completion prompt.
            if (results.Count == 0) return;
            if (MessageBox.Show($"Đã tạo {results.Count} thiệp!\nMở thư mục?", "Hoàn thành",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start("explorer.exe", $"\"{outFolder}\"");
        }
    }
}
