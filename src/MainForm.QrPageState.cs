/*
 * Holds parts of the main form: paths under the per-user application-data folder, a DPI scaling
 * helper, an owner-drawn sub-tab strip, and the state and handlers for a batch QR page. On the QR
 * page the user picks an Excel file, an output folder, a colour and a template, and Generate turns
 * the first cell of each row into a PNG named after that cell. A background task builds the images
 * while a modal loading dialog blocks the form, and the task closes the dialog when it is done.
 * Success and failure counts are shown afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Threading.Tasks;
using ZXing;
using ZXing.Common;
using ZXing.Windows.Compatibility;

namespace ThiepGenerator;

// ==================== MAIN FORM ====================
public partial class MainForm : Form
{
    // Persist path: %APPDATA%\TaoThiepNhanh\layer_settings.json
    // Mỗi user Windows có folder APPDATA riêng → settings tách biệt theo máy.
    static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TaoThiepNhanh", "layer_settings.json");

    // Folder cho font user tự thêm qua tab Cài đặt
    static readonly string FontsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TaoThiepNhanh", "fonts");
    /// Scale an integer by current DPI scale factor
    private static int ScaleValue(int v, ref ScaleContext ctx) => (int)(v * ctx.scale);

    // ==================== SUB TAB STRIP ====================
    private sealed class SubTabDrawer
    {
        public TabControl innerTab;
        /// <summary>
        /// Font point sizes are divided by this value, so at scale 1.5 the 9-point tab fonts are
        /// drawn at 6 points.
        /// </summary>
        public float scale;

        /// <summary>
        /// Owner-draw handler: paints the background (white when selected, light grey otherwise),
        /// underlines the selected tab in red, then centres the icon and title as one group.
        /// </summary>
        internal void DrawTab(object s, DrawItemEventArgs e)
        {
            var tab = innerTab.TabPages[e.Index];
            bool selected = innerTab.SelectedIndex == e.Index;
            using (var bg = new SolidBrush(selected ? Color.White : Color.FromArgb(245, 245, 245)))
                e.Graphics.FillRectangle(bg, e.Bounds);
            if (selected)
            {
                using var accent = new Pen(Color.FromArgb(200, 30, 30), 3);
                e.Graphics.DrawLine(accent, e.Bounds.Left + 8, e.Bounds.Bottom - 2,
                                              e.Bounds.Right - 8, e.Bounds.Bottom - 2);
            }

            // Icons are matched to tabs by index, and any tab past the third gets an empty icon.
            string[] icons = { "🎲", "⚙️", "🧰" };   // Generator, Cài đặt, Công cụ

            using var iconBrush = new SolidBrush(selected ? Color.FromArgb(200, 30, 30) : Color.FromArgb(200, 30, 30));
            float emojiSize = 9f / scale;
            float textSize  = 9f / scale;
            using var emojiFont = new Font("Segoe UI Emoji", emojiSize);
            using var textFont = new Font("Segoe UI",
                textSize, selected ? FontStyle.Bold : FontStyle.Bold);
            var g = e.Graphics;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;

            string ic = e.Index < icons.Length ? icons[e.Index] : "";
            string title = tab.Text;

            // Center toàn bộ cụm (icon + gap + text) trong bounds
            var iconSize = g.MeasureString(ic, emojiFont);
            var titleSize = g.MeasureString(title, textFont);
            float gap = 3f;
            // Example: icon 20 wide and title 60 wide give totalW 83. With a bounds width of 100,
            // 83 <= 92 fits and the group starts at X + 8.5. With a width of 90, 83 > 82, so only
            // the title is drawn, starting at X + 15.
            float totalW = iconSize.Width + gap + titleSize.Width;

            // Nếu tổng không vừa bounds, fallback chỉ text; text luôn center dù có icon.
            bool fits = totalW <= e.Bounds.Width - 8;
            float startX = fits ? e.Bounds.X + (e.Bounds.Width - totalW) / 2f
                                : e.Bounds.X + (e.Bounds.Width - titleSize.Width) / 2f;
            float boundY = e.Bounds.Y + (e.Bounds.Height - 4) / 2f;

            if (fits)
            {
                g.DrawString(ic, emojiFont, iconBrush,
                    new PointF(startX, boundY - iconSize.Height / 2f));
            }

            // textX = sau icon nếu fits + gap; còn lại = center tab
            float textX = fits ? (startX + iconSize.Width + gap) : startX;

            // Clip region = bounds của TabRect — ngăn text vượt border dù font quá lớn
            var clipRect = new RectangleF(e.Bounds.X + 2, e.Bounds.Y,
                e.Bounds.Width - 4, e.Bounds.Height);
            // The clip is inset 2 pixels on each side, so a title that is too wide gets cut off
            // instead of running into the next tab.
            g.SetClip(clipRect);

            g.DrawString(title, textFont, iconBrush,
                new PointF(textX, boundY - titleSize.Height / 2f));
            // Resets the clip so later drawing on the same Graphics is not clipped.
            g.ResetClip();
        }

        /// <summary>
        /// The handler is async void because it is an event handler; it sends the newly selected
        /// tab's text to ApiClient.
        /// </summary>
        internal async void OnTabChanged(object s, EventArgs e)
        {
            await ApiClient.LogThaoTacAsync("Chuyển qua Tab con: " + innerTab.SelectedTab.Text);
        }
    }

    // ==================== QR BATCH TAB ====================
    private sealed class QrPageState
    {
        /// <summary>
        /// Supplies RoundedRect for the card and is the owner of the loading dialog.
        /// </summary>
        public MainForm owner;
        public Panel card;
        /// <summary>
        /// Template flag, set only through UpdateTemplate and read once at the start of Generate.
        /// </summary>
        public bool showText;
        public Panel pnlOnlyQr;
        public Panel pnlQrText;
        public Color currentColor;
        public Button btnColor;
        /// <summary>
        /// Set only after a successful read of no more than 10,000 rows; Generate refuses to run
        /// while it is empty.
        /// </summary>
        public string excelPath;
        public Label lblFileName;
        public string outputFolder;
        public Label lblFolderPath;
        public Button btnTao;
        public Label lblProgress;
        /// <summary>
        /// Divides the 40-point caption font used in the "QR + text" template.
        /// </summary>
        public float scale;
        public Label lblTitle;

        internal void PaintCard(object s, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The path is one pixel smaller than the card, so the 1.5-pixel border is not cut off
            // at the right and bottom edges.
            using var path = owner.RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 12);
            e.Graphics.FillPath(Brushes.White, path);
            using var p = new Pen(Color.FromArgb(230, 230, 235), 1.5f);
            e.Graphics.DrawPath(p, path);
        }

        /// <summary>
        /// Marks the chosen template panel in red and greys out the other one.
        /// </summary>
        internal void UpdateTemplate(bool isText)
        {
            showText = isText;
            pnlOnlyQr.BackColor = isText ? Color.LightGray : Color.FromArgb(220, 0, 0);
            pnlQrText.BackColor = isText ? Color.FromArgb(220, 0, 0) : Color.LightGray;
        }

        internal void SelectOnlyQr(object s, EventArgs e) => UpdateTemplate(false);

        internal void SelectQrText(object s, EventArgs e) => UpdateTemplate(true);

        internal void PickColor(object s, EventArgs e)
        {
            using var cd = new ColorDialog { Color = currentColor };
            // If the dialog is cancelled, the current colour and button stay unchanged.
            if (cd.ShowDialog() == DialogResult.OK)
            {
                currentColor = cd.Color;
                btnColor.BackColor = cd.Color;
            }
        }

        internal void PickExcel(object s, EventArgs e)
        {
            using var dlg = new OpenFileDialog
            {
                Filter = "Excel|*.xls;*.xlsx"
            };
            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                // Reads the whole file only to count its rows: 10,000 rows are accepted and 10,001
                // are rejected. Generate reads the file again, so any edits made in between are
                // picked up.
                var rows = ExcelReader.Read(dlg.FileName, 1);
                if (rows.Count > 10000)
                {
                    MessageBox.Show($"File Excel có {rows.Count:N0} dòng.\nChỉ hỗ trợ tối đa 10.000 QR mỗi lần.",
                        "Quá nhiều dữ liệu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                excelPath = dlg.FileName;
                lblFileName.Text = Path.GetFileName(dlg.FileName);
                lblFileName.ForeColor = Color.DarkGreen;
            }
            catch (Exception ex)
            {
                // After a failed read, the previously chosen file and its label are kept.
                MessageBox.Show("Không đọc được file Excel.\n" + ex.Message);
            }
        }

        // Output folder
        internal void PickFolder(object s, EventArgs e)
        {
            using var dlg = new FolderBrowserDialog { SelectedPath = outputFolder };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                outputFolder = dlg.SelectedPath;
                lblFolderPath.Text = outputFolder;
            }
        }

        /// <summary>
        /// Runs the batch: it checks the input, reads the rows off the UI thread, renders every row
        /// on a background task while the loading dialog is shown, then reports the counts.
        /// </summary>
        internal async void Generate(object s, EventArgs e)
        {
            if (string.IsNullOrEmpty(excelPath))
            {
                MessageBox.Show("Vui lòng chọn file Excel!");
                return;
            }
            if (!Directory.Exists(outputFolder))
                Directory.CreateDirectory(outputFolder);

            // The button stays disabled until finally, so two runs cannot overlap.
            btnTao.Enabled = false;
            lblProgress.Text = "Đang xử lý...";
            using var loading = new LoadingForm("Đang tạo QR Code, vui lòng chờ...");
            try
            {
                // The read runs on the thread pool so the UI keeps responding.
                List<string[]> rows = await Task.Run(() => ExcelReader.Read(excelPath, 1));
                if (rows.Count == 0)
                {
                    MessageBox.Show("File Excel không có dữ liệu!");
                    // Returning early still runs finally, which closes the dialog and re-enables
                    // the button.
                    return;
                }

                int success = 0, fail = 0;
                // The template and colour are copied into locals before the background task
                // starts, so the task works with the values fixed at that moment.
                bool withText = showText;
                Color qrColor = currentColor;

                var work = Task.Run(() =>
                {
                    int size = 600;
                    // With text, the code is requested at 600×520 and 80 pixels are added below
                    // it, giving 600×600.
                    int textHeight = 80;
                    var writer = new BarcodeWriter
                    {
                        Format = BarcodeFormat.QR_CODE,
                        Options = new EncodingOptions
                        {
                            Width = size,
                            Height = withText ? size - textHeight : size,
                            Margin = 2
                        }
                    };

                    foreach (var row in rows)
                    {
                        try
                        {
                            // An empty row or a blank first cell counts as a failure.
                            string content = row.Length != 0 ? row[0].Trim() : "";
                            if (string.IsNullOrWhiteSpace(content))
                            {
                                fail++;
                                continue;
                            }

                            // The cell content becomes the file name. Content that resolves
                            // outside the folder (for example "..\x") gives null and counts as a
                            // failure, and rows with the same content map to the same path.
                            string file = ResolveOutputFile(outputFolder, content + ".png");
                            if (file == null)
                            {
                                fail++;
                                continue;
                            }

                            Bitmap qr = writer.Write(content);
                            Bitmap result;
                            if (withText)
                            {
                                result = new Bitmap(qr.Width, qr.Height + textHeight);
                                using var g = Graphics.FromImage(result);
                                g.Clear(Color.White);
                                g.DrawImage(qr, 0, 0);
                                using var font = new Font("Segoe UI", 40f / scale, FontStyle.Bold);
                                using var format = new StringFormat
                                {
                                    Alignment = StringAlignment.Center,
                                    LineAlignment = StringAlignment.Center
                                };
                                // The text band starts 30 pixels above the bottom of the code.
                                // With a 520-high code the band runs from 490 to 570 and is
                                // centred at 530.
                                g.DrawString(content, font, Brushes.Black,
                                    new RectangleF(0f, qr.Height - 30, result.Width, textHeight),
                                    format);
                            }
                            else
                            {
                                result = qr;
                            }

                            // Tô màu QR: mọi pixel tối đổi sang màu đã chọn
                            for (int y = 0; y < result.Height; y++)
                            {
                                for (int x = 0; x < result.Width; x++)
                                {
                                    if (result.GetPixel(x, y).R < 128)
                                        result.SetPixel(x, y, qrColor);
                                }
                            }

                            result.Save(file, ImageFormat.Png);
                            // qr is disposed separately only when a composite bitmap was made;
                            // otherwise result and qr are the same object and are disposed once.
                            if (result != qr)
                                qr.Dispose();
                            result.Dispose();
                            success++;
                        }
                        catch
                        {
                            // An exception in any single row only increases fail, and the loop
                            // goes on to the next row.
                            fail++;
                        }
                    }

                    // Closing has to run on the dialog's thread, so it is marshalled with Invoke,
                    // and AllowClose is set before Close, as in finally.
                    loading.Invoke(new Action(() =>
                    {
                        loading.AllowClose = true;
                        loading.Close();
                    }));
                });

                // Blocks here modally until the background task closes the dialog.
                loading.ShowDialog(owner);
                // Awaiting the task passes any exception it threw on to the catch below. The
                // counters are only read after this point.
                await work;

                lblProgress.Text = $"✔ {success} thành công  |  ✘ {fail} lỗi";
                if (MessageBox.Show($"Đã tạo {success} QR Code!\nMở thư mục?", "Hoàn thành",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    Process.Start("explorer.exe", outputFolder);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: " + ex.Message);
            }
            finally
            {
                // Closes the dialog on every path, using Invoke when the call comes from a thread
                // other than the dialog's.
                loading.AllowClose = true;
                if (loading.InvokeRequired)
                    loading.Invoke(new Action(loading.Close));
                else
                    loading.Close();
                btnTao.Enabled = true;
            }
        }

        // Trả về đường dẫn đầy đủ nếu file nằm trong thư mục gốc, ngược lại null
        private static string ResolveOutputFile(string folder, string fileName)
        {
            // Example: folder C:\out and "a.png" give C:\out\a.png, which is accepted, while
            // "..\b.png" gives C:\b.png and null. The trailing separator stops C:\outX\a.png from
            // matching C:\out, and the comparison ignores case.
            string baseDir = Path.GetFullPath(folder);
            string prefix = Path.EndsInDirectorySeparator(baseDir)
                ? baseDir
                : baseDir + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, fileName));
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        // Căn lại nội dung card khi đổi kích thước
        internal void RepositionCard(object s, EventArgs e)
        {
            // Example: on a 400-wide card the centre is 200, the panels sit 20 pixels to either
            // side of it, and the button is 360 wide starting at 20.
            int center = card.Width / 2;
            lblTitle.Left = center - lblTitle.Width / 2;
            pnlOnlyQr.Left = center - pnlOnlyQr.Width - 20;
            pnlQrText.Left = center + 20;
            btnTao.Width = card.Width - 40;
            btnTao.Left = 20;
        }
    }

    private struct ScaleContext
    {
        /// <summary>
        /// Factor used by ScaleValue, which truncates the result: 15 at scale 1.25 gives 18.75,
        /// which becomes 18.
        /// </summary>
        public float scale;
    }
}
