/*
 * Builds a tab that scans a chosen folder tree for images, decodes one QR code from each image,
 * lists the results in a grid and exports that grid to an Excel workbook. The folder button sets
 * the captured local selectedFolder and shows an image count. The read button rescans that folder,
 * calls ReadQRFromImage for each file, fills the grid and then reorders it so failures come first.
 * The export button copies whatever rows the grid holds at that moment. The handlers share state
 * only through closure variables (selectedFolder, imageExtensions and the controls), so a folder
 * must be chosen before reading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Oauth2.v2;
using Google.Apis.Services;
using ZXing;
using ZXing.Windows.Compatibility;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ClosedXML.Excel;
using System.Collections.Concurrent;



namespace ThiepGenerator
{
    public partial class MainForm : Form
    {

        private void BuildQrReaderTool(TabPage tab)
        {
            // Fonts below are divided by this factor: at 96 DPI the scale is 0.8, so a 14pt title
            // becomes 17.5pt; at 120 DPI sizes stay as written; at 144 DPI the scale is 1.2 and
            // 14pt becomes about 11.7pt.
            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;

            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(248, 248, 252) };
            Panel card = new Panel
            {
                BackColor = Color.White,
                Dock = DockStyle.Fill,
                Margin = new Padding(20)
            };
            // The card paints its own white rounded body with a thin light border at radius 12,
            // matching the Region set on resize, so the corners outside the path are clipped
            // rather than left square.
            card.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var path = RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 12);
                e.Graphics.FillPath(Brushes.White, path);
                using var pen = new Pen(Color.FromArgb(230, 230, 235), 1.5f);
                e.Graphics.DrawPath(pen, path);
            };

            Label lblIcon = new Label
            {
                Text = "📷",
                Font = new Font("Segoe UI Emoji", 20f / scale),
                AutoSize = true,
                Location = new Point(24, 20)
            };

            Label lblTitle = new Label
            {
                Text = "Đọc QR Code từ ảnh",
                Font = new Font("Segoe UI", 14f / scale, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                AutoSize = true,
                Location = new Point(100, 28)
            };

            Label divider = new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                Location = new Point(24, 68),
                Size = new Size(580, 2),
                ForeColor = Color.FromArgb(230, 230, 235)
            };

            // Progress label
            Label lblProgress = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9f / scale),
                ForeColor = Color.Blue,
                AutoSize = true,
                Location = new Point(24, 108)
            };

            // Results grid
            DataGridView resultGrid = new DataGridView
            {
                Location = new Point(24, 130),
                Size = new Size(590, 300),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9f / scale),
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                RowTemplate = { Height = 32 }
            };
            // Columns are defined by hand and their order matters: Rows.Add below passes values
            // positionally as folder, file name, QR text, status.
            resultGrid.AutoGenerateColumns = false;
            resultGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Folder", HeaderText = "Thư mục", Width = 120 });
            resultGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "FileName", HeaderText = "Tên hình", Width = 180 });
            // Only this column fills the leftover width, so long decoded texts get the space that
            // the fixed-width columns leave.
            resultGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Result", HeaderText = "QR", FillWeight = 1f, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            resultGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Tình trạng", Width = 100 });

            // Buttons
            Button btnDoc = new Button
            {
                Text = "📂 Đọc QR",
                Location = new Point(24, 448),
                Size = new Size(160, 46),
                BackColor = Color.FromArgb(220, 53, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11f / scale, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnDoc.FlatAppearance.BorderSize = 0;
            // The Region is built for a fixed 160x46 size, so changing the button Size also needs
            // a matching rectangle here or the button is clipped.
            btnDoc.Region = new Region(RoundedRect(new Rectangle(0, 0, 160, 46), 8));

            Button btnExport = new Button
            {
                Text = "⬇ Xuất Excel",
                Location = new Point(196, 448),
                Size = new Size(160, 46),
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11f / scale, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnExport.FlatAppearance.BorderSize = 0;
            btnExport.Region = new Region(RoundedRect(new Rectangle(0, 0, 160, 46), 8));

            // Logic
            string selectedFolder = "";

            // Info
            Label lblFolder = new Label
            {
                Text = "Chưa chọn thư mục",
                Font = new Font("Segoe UI", 9f / scale),
                ForeColor = Color.Gray,
                AutoSize = false,
                Width = 580,
                Height = 20,
                Location = new Point(24, 422)
            };

            Label lblCount = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9f / scale),
                ForeColor = Color.Gray,
                AutoSize = false,
                Width = 580,
                Height = 20,
                Location = new Point(24, 442)
            };

            // This starts at the same spot as btnDoc; btnDoc and btnExport are moved right further
            // down so the three buttons sit in one row.
            Button btnChonFolder = new Button
            {
                Text = "📁  Chọn thư mục",
                Location = new Point(24, 448),
                Size = new Size(200, 46),
                BackColor = Color.FromArgb(100, 60, 220),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11f / scale, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnChonFolder.FlatAppearance.BorderSize = 0;
            btnChonFolder.Region = new Region(RoundedRect(new Rectangle(0, 0, 200, 46), 8));

            // Shared by both click handlers; extensions are lowercased before the lookup, so
            // ".JPG" and ".Png" also match.
            string[] imageExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff" };

            btnChonFolder.Click += (s, e) =>
            {
                using FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = "Chọn thư mục chứa ảnh QR";
                // Cancelling the dialog keeps the previous selection and labels unchanged.
                if (dlg.ShowDialog() != DialogResult.OK) return;

                selectedFolder = dlg.SelectedPath;

                // For a path that no longer exists the count label is not touched, but the folder
                // label below still shows the path in green.
                if (Directory.Exists(selectedFolder))
                {
                    // The scan is recursive and here serves only to count images and enforce the
                    // limit.
                    var files = Directory.GetFiles(selectedFolder, "*.*", SearchOption.AllDirectories)
                        .Where(f => imageExtensions.Contains(Path.GetExtension(f).ToLower()))
                        .ToList();

                    // The limit is exclusive: exactly 10,000 images is accepted, 10,001 clears the
                    // selection and both labels.
                    if (files.Count > 10000)
                    {
                        MessageBox.Show("Vui lòng chọn thư mục dưới 10.000 ảnh!");
                        selectedFolder = "";
                        lblFolder.Text = "Chưa chọn thư mục";
                        lblFolder.ForeColor = Color.Gray;
                        lblCount.Text = "";
                        return;
                    }

                    lblCount.Text = $"Tìm thấy {files.Count} ảnh trong thư mục";
                    lblCount.ForeColor = Color.FromArgb(100, 60, 220);
                }

                lblFolder.Text = selectedFolder;
                lblFolder.ForeColor = Color.Green;
            };

            // Vị trí các nút trong toolbar hàng ngang
            btnDoc.Location = new Point(236, 448);
            // With btnChonFolder at x 24 and 200 wide, btnDoc at 236 and btnExport at 408 (each
            // 160 wide) leave a 12-pixel gap between buttons.
            btnExport.Location = new Point(408, 448);

            // ===== RESIZE =====
            card.Resize += (s, e) =>
            {
                // The rounded Region depends on the current size, so it is rebuilt on every
                // resize.
                card.Region = new Region(RoundedRect(new Rectangle(0, 0, card.Width, card.Height), 12));
                resultGrid.Width = card.Width - 48;
                // The grid takes the card height minus 280: for a 700-pixel card the grid is 420
                // tall and ends at 550, the labels sit at 558 and 578, and the buttons at 602.
                resultGrid.Height = card.Height - 280;

                lblFolder.Width = card.Width - 48;
                lblCount.Width = card.Width - 48;
                divider.Width = card.Width - 48;

                // Label thông tin dưới grid
                lblFolder.Top = resultGrid.Bottom + 8;
                lblCount.Top = resultGrid.Bottom + 28;

                // 3 nút đặt ngang hàng ngay dưới grid
                int btnY = resultGrid.Bottom + 52;
                btnChonFolder.Top = btnY;
                btnDoc.Top = btnY;
                btnExport.Top = btnY;
            };

                btnDoc.Click += (s, e) =>
                {
                    // selectedFolder stays empty until a folder is picked, so this check also
                    // covers the first click.
                    if (!Directory.Exists(selectedFolder))
                    {
                        MessageBox.Show("Vui lòng chọn thư mục trước!");
                        return;
                    }
                    // Files are listed again at click time, so images added after choosing the
                    // folder are included.
                    var imageFiles = Directory.GetFiles(selectedFolder, "*.*", SearchOption.AllDirectories)
                        .Where(f => imageExtensions.Contains(Path.GetExtension(f).ToLower()))
                        .ToList();

                    if (imageFiles.Count == 0) { MessageBox.Show("Không có file ảnh nào trong thư mục."); return; }

                    resultGrid.Rows.Clear();
                    btnDoc.Enabled = btnChonFolder.Enabled = false; // DoEvents bên dưới: không cho bấm lại giữa chừng
                    int success = 0, failed = 0;
                    lblProgress.Text = $"Tìm thấy {imageFiles.Count} hình — đang xử lý...";

                    foreach (var file in imageFiles)
                    {
                        var result = ReadQRFromImage(file);
                        // An empty result means no QR was found or the file could not be read; a
                        // QR whose text is empty is therefore counted as a failure too.
                        bool isError = string.IsNullOrEmpty(result);
                        if (isError) failed++; else success++;

                        // Example: with folder C:\Q, the file C:\Q\A\B\x.png gives rel
                        // "A\B\x.png", folder "A" (only the first level) and name "x.png"; a file
                        // directly in C:\Q gives an empty folder.
                        string rel = file.Replace(selectedFolder, "").TrimStart('\\', '/');
                        string folder = rel.Contains("\\") ? rel.Split('\\')[0] : "";
                        int i = resultGrid.Rows.Add(folder, Path.GetFileName(rel), isError ? "" : result, isError ? "Lỗi" : "Thành công");
                        resultGrid.Rows[i].DefaultCellStyle.ForeColor = isError ? Color.Red : Color.Green;

                        // Every 50th file the label is refreshed, the grid scrolls to the newest
                        // row and pending messages are pumped so the window repaints; for 120
                        // files this happens at 50 and 100, and the final totals are written after
                        // the loop.
                        if ((success + failed) % 50 == 0)
                        {
                            lblProgress.Text = $"Đang xử lý: {success + failed} / {imageFiles.Count}";
                            resultGrid.FirstDisplayedScrollingRowIndex = resultGrid.Rows.Count - 1;
                            Application.DoEvents();
                        }
                    }

                    // Sắp xếp: lỗi lên trên, thành công xuống dưới
                    var sorted = resultGrid.Rows.Cast<DataGridViewRow>()
                        .Select(r => new
                        {
                            Values = r.Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray(),
                            IsError = r.Cells["Status"].Value?.ToString() == "Lỗi",
                            Color = r.DefaultCellStyle.ForeColor
                        })
                        .OrderBy(r => r.IsError ? 0 : 1)
                        .ToList();

                    // Cell values and row colours were copied into the list before this Clear, so
                    // rebuilding from it loses nothing; OrderBy is a stable sort, so within the
                    // error group and within the success group the original file order is kept.
                    resultGrid.Rows.Clear();
                    foreach (var row in sorted)
                    {
                        int i = resultGrid.Rows.Add(row.Values);
                        resultGrid.Rows[i].DefaultCellStyle.ForeColor = row.Color;
                    }

                    lblProgress.Text = $"✔ {success} thành công  |  ✘ {failed} lỗi";
                    btnDoc.Enabled = btnChonFolder.Enabled = true;
                };

                    // OnExport
                    btnExport.Click += (s, e) =>
                    {
                        // The default file name embeds the current time and date as hours,
                        // minutes, seconds, day, month and year, so repeated exports normally get
                        // distinct names.
                        if (resultGrid.Rows.Count == 0) { MessageBox.Show("Không có dữ liệu để xuất."); return; }
                        using SaveFileDialog dlg = new SaveFileDialog
                        {
                            Filter = "Excel|*.xlsx",
                            FileName = "KetQuaQR" + DateTime.Now.ToString("HHmmssddMMyyyy") + ".xlsx"
                        };
                        if (dlg.ShowDialog() != DialogResult.OK) return;
                        try
                        {
                            using var wb = new ClosedXML.Excel.XLWorkbook();
                            var ws = wb.Worksheets.Add("Kết quả");
                            // Row 1 holds the bold headers, so grid row r goes to sheet row r + 2
                            // and grid column c to sheet column c + 1.
                            for (int i = 0; i < resultGrid.Columns.Count; i++)
                            {
                                ws.Cell(1, i + 1).Value = resultGrid.Columns[i].HeaderText;
                                ws.Cell(1, i + 1).Style.Font.Bold = true;
                            }
                            for (int r = 0; r < resultGrid.Rows.Count; r++)
                            {
                                for (int c = 0; c < resultGrid.Columns.Count; c++)
                                    ws.Cell(r + 2, c + 1).Value = resultGrid.Rows[r].Cells[c].Value?.ToString() ?? "";
                                // Row colour is taken from the Status text rather than the grid
                                // colour: "Lỗi" rows are written red and all others dark green.
                                bool isErr = resultGrid.Rows[r].Cells["Status"].Value?.ToString() == "Lỗi";
                                ws.Row(r + 2).Style.Font.FontColor = isErr ? ClosedXML.Excel.XLColor.Red : ClosedXML.Excel.XLColor.DarkGreen;
                            }
                            // Column widths are fitted only after every cell is filled, so they
                            // reflect the longest value.
                            ws.Columns().AdjustToContents();
                            wb.SaveAs(dlg.FileName);
                            MessageBox.Show("Xuất Excel thành công!");
                            // UseShellExecute hands the saved file to whatever application the
                            // system associates with .xlsx.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dlg.FileName, UseShellExecute = true });
                        }
                        catch (Exception ex) { MessageBox.Show("Lỗi xuất Excel:\n" + ex.Message); }
                    };

            // Controls are added only once their handlers are attached; the card then goes into
            // the scrolling panel, which fills the tab.
            card.Controls.AddRange(new Control[] {
                lblIcon, lblTitle, divider, lblProgress, resultGrid, 
                lblFolder, lblCount, btnChonFolder, btnDoc, btnExport
            });
            scroll.Controls.Add(card);
            tab.Controls.Add(scroll);
        }

        /// <summary>
        /// Returns the text of the first QR code ZXing finds in the image, or an empty string when
        /// none is found or when loading or decoding throws, such as for a corrupt or non-image
        /// file. A new reader is created per call, limited to QR_CODE, with TryHarder and
        /// AutoRotate trading speed for better detection of small or rotated codes; the bitmap is
        /// disposed on return.
        /// </summary>
        private string ReadQRFromImage(string filePath)
        {
            try
            {
                using var bitmap = new Bitmap(filePath);
                var reader = new ZXing.Windows.Compatibility.BarcodeReader
                {
                    AutoRotate = true,
                    Options = new ZXing.Common.DecodingOptions
                    {
                        TryHarder = true,
                        PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }
                    }
                };
                // Decode gives null when no code is found, which is mapped to the same empty
                // string used for errors.
                return reader.Decode(bitmap)?.Text ?? "";
            }
            catch { return ""; }
        }
    }
}
