/*
 * Builds the main window's tabbed interface and lays out the left panel of the card-creation page.
 * WrapWithTabs takes every control already on the form and moves it into the "Tạo thiệp" page of
 * an owner-drawn TabControl. It also builds web-view pages, a nested tools TabControl, and the
 * list and data panels. Its handlers re-read Excel files into _excelData, keep _outputFolder in
 * sync, and send users who are not logged in to a login dialog before the list or data tab opens.
 * RefreshDanhSachTab and the panel handlers rely on _thiepListPanel, _dataPanel and _tabDanhSach,
 * which WrapWithTabs creates. WrapWithTabs must therefore run before any of them fires.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using ThiepGenerator;
using ClosedXML.Excel;
using ZXing;
using ZXing.Windows.Compatibility;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace ThiepGenerator
{
    public partial class MainForm : Form
    {
        #region RepositionQrSection
        private void RepositionQrSection()
        {
            // Fonts are sized against a 120 DPI baseline. At 120 DPI scale is 1 and labels are 9
            // pt. At 96 DPI scale is 0.8 and labels become 11.25 pt. At 144 DPI scale is 1.2 and
            // labels become 7.5 pt.
            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;

            float labelSize = 9f / scale;
            var labelFont = new Font("Segoe UI", labelSize);
            var labelFontBold = new Font("Segoe UI", labelSize, FontStyle.Bold);
            lblSecBackground.Font = labelFontBold;
            lblSecText.Font = labelFontBold;
            btnRsPos.Font = labelFontBold;
            lblSecQR.Font = labelFontBold;
            lblSecExcel.Font = labelFontBold;
            lblSecGroupBy.Font = labelFontBold;

            btnBackground.Font = labelFont;
            btnAddFont.Font = labelFont;
            btnExcel.Font = labelFont;
            btnExcelMau.Font = labelFont;
            pnlLeft.Font = labelFont;
            lblNoiDung.Font = labelFont;
            lblExcelInfo.Font = labelFont;
            lblExcelGuide1.Font = labelFont;
            lblShowQr.Font = labelFont;
            lblQrSize.Font = labelFont;
            lblLoaiQR.Font = labelFont;
            flowLayers.Font = labelFont;

            // The whole layout below is a single running y coordinate. Each section is placed
            // relative to the bottom of the one before it, so moving or resizing an upper control
            // shifts everything beneath it.
            int gap = 50;  // khoảng cách giữa heading và section trước (flowLayers)
            int gap2 = 20;  // khoảng cách giữa heading và controls bên trong
            int gap3 = 70;  // khoảng cách giữa section và heading section tiếp theo

            // Section 3: Thiệp có QR Code
            int y = flowLayers.Bottom + gap;
            // Each divider line sits 25 pixels above its section heading.
            line2.Top = y - 25;
            lblSecQR.Top = y;
            chkShowQr.Top = lblSecQR.Bottom + 8;
            // These two labels sit 7 pixels above the checkbox's top, so they line up with the
            // checkbox text rather than its box.
            lblShowQr.Top = chkShowQr.Top - 7;
            lblNoiDung.Top = chkShowQr.Top - 7;
            y = chkShowQr.Bottom + gap2;
            lblQrSize.Top = y;
            nudQrSize.Top = y;
            txtNoiDung.Top = y;
            trkQrSize.Top = y;
            lblLoaiQR.Top = lblQrSize.Bottom + 7;
            cmbQrStyle.Top = lblQrSize.Bottom + 10;
            // Visibility must be set before the Excel section's y is computed. That computation
            // reads cmbQrStyle.Visible to decide which control is the lowest in the QR section.
            cmbQrStyle.Visible = chkShowQr.Checked;
            lblLoaiQR.Visible = chkShowQr.Checked;

            // Section 4: Excel
            y = Math.Max(cmbQrStyle.Visible ? cmbQrStyle.Bottom : lblQrSize.Bottom, txtNoiDung.Bottom) + gap3;
            line3.Top = y - 25;
            lblSecExcel.Top = y;
            btnExcel.Top = lblSecExcel.Bottom + 8;
            btnExcelMau.Top = btnExcel.Top;
            lblExcelInfo.Top = btnExcel.Top + 2;
            lblExcelGuide1.Top = btnExcel.Bottom + 15;

            // Section 5: Nhóm theo cột
            y = lblExcelGuide1.Bottom + gap;
            line4.Top = y - 25;
            lblSecGroupBy.Top = y;
            cmbGroupBy.Top = lblSecGroupBy.Bottom + 8;

            // Button Xuất thiệp
            y = cmbGroupBy.Bottom + gap;
            btnPreviewThiep.Top = y;
            btnXuatThiep.Top = y;

            // The two action buttons get a larger bold font, 11 pt at 120 DPI, scaled the same way
            // as the labels.
            float scaleBtn = 11f / scale;
            btnPreviewThiep.Font = new Font("Segoe UI", scaleBtn, FontStyle.Bold);
            btnXuatThiep.Font = new Font("Segoe UI", scaleBtn, FontStyle.Bold);

            // Sets the scrollable height so pnlLeft can always scroll down to the export button
            // plus a 50 pixel margin, even after the sections above have moved.
            pnlLeft.AutoScrollMinSize = new Size(0, btnXuatThiep.Bottom + 50);
        }
        #endregion RepositionQrSection

        #region WrapWithTabs
        private void WrapWithTabs()
        {
            // Lưu controls hiện tại
            var original = Controls.Cast<Control>().ToList();
            // A snapshot list is used because removing controls from the live collection while
            // iterating over it would break the enumeration.
            foreach (var c in original) Controls.Remove(c);

            // TabControl
            var tabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                ItemSize = new Size(170, 50),
                SizeMode = TabSizeMode.Fixed,
                Font = new Font("Segoe UI", 10f),
                Padding = new Point(12, 6),
            };

            // Owner-draws each header as an emoji followed by the page title, centred on a red
            // strip. The selected tab is drawn as a white shape with red text.
            tabControl.DrawItem += (s, e) =>
            {
                // e.Index is the position in TabPages. It also indexes the emoji array below, so
                // the two must stay in the same order.
                TabPage page = tabControl.TabPages[e.Index];
                Rectangle bounds = e.Bounds;
                bool isSelected = (tabControl.SelectedIndex == e.Index);

                Color bgColor = Color.FromArgb(200, 30, 30);

                using (var bgBrush = new SolidBrush(bgColor))
                    e.Graphics.FillRectangle(bgBrush, bounds);

                // Vẽ nền trắng bo góc cho tab được chọn
                if (isSelected)
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // The white shape starts 4 pixels inside the left, right and top edges but
                    // keeps the full tab height. Its bottom therefore reaches 4 pixels past the
                    // tab's bounds.
                    var rFill = new Rectangle(
                        bounds.X + 4,
                        bounds.Y + 4,
                        bounds.Width - 8,
                        bounds.Height
                    );
                    using (GraphicsPath path = RoundedRect(rFill, 8))
                    using (SolidBrush whiteBrush = new SolidBrush(Color.White))
                    {
                        e.Graphics.FillPath(whiteBrush, path);
                    }
                }

                using (var textBrush = new SolidBrush(isSelected
                           ? Color.FromArgb(200, 30, 30)
                           : Color.White))
                {
                    // Tách emoji và tên tab
                    string[] emojis = { "🏠", "✏️", "📋", "🎫", "📞", "🧰" };

                    // If the emoji font is not installed, the emoji is drawn with Segoe UI
                    // instead.
                    bool emojiFontExists = System.Drawing.FontFamily.Families
                            .Any(f => f.Name.Equals("Segoe UI Emoji", StringComparison.OrdinalIgnoreCase));

                    float scaleFactor = e.Graphics.DpiX / 120f;
                    float emojiSize = 11f / scaleFactor;
                    float textSize = 10f / scaleFactor;
                    using var fontEmoji = emojiFontExists
                            ? new Font("Segoe UI Emoji", emojiSize)
                            : new Font("Segoe UI", emojiSize); // fallback nếu máy không có font emoji

                    using var fontText = isSelected
                            ? new Font("Segoe UI", textSize, FontStyle.Bold)
                            : new Font("Segoe UI", textSize, FontStyle.Bold);

                    var g = e.Graphics;
                    g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

                    SizeF emojiSizeF = g.MeasureString(emojis[e.Index], fontEmoji);
                    SizeF textSizeF = g.MeasureString(page.Text, fontText);

                    float spacing = 6f;
                    float totalWidth = emojiSizeF.Width + spacing + textSizeF.Width;
                    // Centres emoji, gap and title as one block. For example, with a 170 pixel tab
                    // and a 120 pixel block, drawing starts 25 pixels from the tab's left edge.
                    float xStart = bounds.X + (bounds.Width - totalWidth) / 2f;
                    // The vertical centre line is set 2 pixels above the middle: for a 50 pixel
                    // tab it is 23 pixels down. Each string is then raised by half its own height
                    // so that it centres on that line.
                    float yStart = bounds.Y + (bounds.Height - 4) / 2f;

                    // Vẽ emoji
                    g.DrawString(
                        emojis[e.Index],
                        fontEmoji,
                        textBrush,
                        new PointF(xStart, yStart - emojiSizeF.Height / 2f)
                    );

                    // Vẽ chữ
                    g.DrawString(
                        page.Text,
                        fontText,
                        textBrush,
                        new PointF(xStart + emojiSizeF.Width + spacing, yStart - textSizeF.Height / 2f)
                    );
                }
            };

            tabControl.Padding = new Point(12, 8);

            // Tạo các tab
            var tabHome = new TabPage("Trang chủ") { Padding = new Padding(0) };
            var tabHuongDan = new TabPage("Hướng dẫn") { Padding = new Padding(0) };
            var tabInput = new TabPage("Tạo thiệp") { Padding = new Padding(0) };
            // The list page is kept in a field so the Selecting and SelectedIndexChanged handlers
            // can recognise it by reference.
            _tabDanhSach = new TabPage("Xuất thiệp") { Padding = new Padding(0) };
            var tabLienHe = new TabPage("Liên hệ") { Padding = new Padding(0) };
            var tabTool = new TabPage("QR Code") { Padding = new Padding(0) };

            // BuildHomeTab is async void, so the call returns at its first await. The web view
            // finishes loading after WrapWithTabs has moved on.
            BuildHomeTab(tabHome);

            // Add original controls vào Tab Input
            foreach (var c in original)
                tabInput.Controls.Add(c);

            BuildHuongDanTab(tabHuongDan);
            BuildLienHeTab(tabLienHe);
            BuildToolTab(tabTool);

            // This panel must exist before any handler below fires or RefreshDanhSachTab runs,
            // because both use it.
            _thiepListPanel = new ThiepListPanel();
            _thiepListPanel.Dock = DockStyle.Fill;
            _tabDanhSach.Controls.Add(_thiepListPanel);

            // The data page and its panel are created and wired up here, and the handlers below
            // check for this page by reference.
            _tabDuLieu = new TabPage("Dữ liệu") { Padding = new Padding(0) };
            _dataPanel = new DataPanel();
            _dataPanel.Dock = DockStyle.Fill;
            _tabDuLieu.Controls.Add(_dataPanel);

            tabControl.TabPages.Add(tabHome);
            tabControl.TabPages.Add(tabHuongDan);
            tabControl.TabPages.Add(tabInput);
            tabControl.TabPages.Add(_tabDanhSach);
            tabControl.TabPages.Add(tabLienHe);
            tabControl.TabPages.Add(tabTool);

            this.Controls.Add(tabControl);

            tabControl.Padding = new Point(12, 8);

            // BuildUserHeader runs only after tabControl is on the form and holds all its pages.
            BuildUserHeader(tabControl);

            // Kết nối DataPanel
            _dataPanel.ExcelChanged += (s, e) =>
            {
                // With no field count selected, an Excel change is ignored and nothing is read.
                if (cmbFieldCount.SelectedItem == null)
                    return;
                int fc = (int)cmbFieldCount.SelectedItem;
                try
                {
                    // If Read throws, the assignment never happens, so _excelData keeps its
                    // previous rows and only the error message box appears.
                    _excelData = ExcelReader.Read(_dataPanel.ExcelFilePath, fc);
                    _dataPanel.LoadData(_excelData, fc);
                    lblExcelInfo.Text = $"{_excelData.Count} dòng mới";
                    lblExcelInfo.ForeColor = Color.Green;
                    btnExcel.Text = Path.GetFileName(_dataPanel.ExcelFilePath);
                    // Passes the same file path to the list panel so that both panels refer to one
                    // workbook, then rebuilds the list.
                    _thiepListPanel.SetExcelFilePath(_dataPanel.ExcelFilePath);
                    RefreshDanhSachTab();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi đọc Excel:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            tabControl.SelectedIndexChanged += async (s, e) =>
              {
                  // The log call is awaited first, so the list refresh or data reload starts only
                  // after logging completes.
                  await ApiClient.LogThaoTacAsync($"Chuyển qua Tab: {tabControl.SelectedTab.Text}");

                  if (tabControl.SelectedTab == _tabDanhSach)
                  {
                      RefreshDanhSachTab();
                      // The token display update is started without being awaited.
                      _thiepListPanel.UpdateTokenDisplayAsync();
                  }
                  else if (tabControl.SelectedTab == _tabDuLieu)
                  {
                      _dataPanel.LoadFromDb((int)cmbFieldCount.SelectedItem);
                  }
              };

            // Runs before the page changes. For the list and data pages, it cancels the change
            // when SessionManager.IdUser is 0.
            tabControl.Selecting += (s, e) =>
            {
                var tab = tabControl.TabPages[e.TabPageIndex];

                if (tab == _tabDuLieu || tab == _tabDanhSach)
                {
                    if (SessionManager.IdUser == 0)
                    {
                        // The tab change is cancelled whether or not the login then succeeds. On
                        // success, the list page is reselected later through BeginInvoke.
                        e.Cancel = true;
                        using (var loginForm = new LoginForm())
                        {
                            if (loginForm.ShowDialog(this) == DialogResult.OK)
                            {
                                LoadCustomFonts(); // reload lại font
                                // Load lại layers của user vừa đăng nhập
                                var savedLayers = LoadLayerState();
                                if (savedLayers != null)
                                {
                                    int idx = cmbFieldCount.Items.IndexOf(savedLayers.ColumnCount);
                                    if (idx >= 0)
                                    {
                                        cmbFieldCount.SelectedIndex = idx;
                                        RebuildLayers(savedLayers.ColumnCount, savedLayers.Layers);
                                    }
                                }

                                // Cập nhật header tab + mở sau khi Login form đóng hẳn (tránh treo)
                                this.BeginInvoke(new Action(() =>
                                {
                                    UpdateUserHeader();
                                    // This always opens the list page, even if the user first
                                    // clicked the data page. The Selecting check runs again and
                                    // lets it through if IdUser is non-zero by then.
                                    tabControl.SelectedTab = _tabDanhSach;

                                    // ✅ Đảm bảo form chính hiện lên sau khi login thành công
                                    this.WindowState = FormWindowState.Normal;
                                    this.Show();
                                    this.BringToFront();
                                    this.Activate();
                                }));

                                // Áp dụng ngay lập tức để nếu bạn vẫn ở tab đăng nhập cũng thấy header thay đổi.
                                this.WindowState = FormWindowState.Normal;
                                this.BringToFront();
                                this.Activate();
                                // When this form has an owner window, that window is restored and
                                // activated as well.
                                if (this.Owner != null)
                                {
                                    this.Owner.WindowState = FormWindowState.Normal;
                                    this.Owner.Activate();
                                }
                            }
                        }
                    }
                }
            };


            // Handles an Excel file chosen from the list panel. Unlike the data panel handler, it
            // does not reload _dataPanel, and it rebuilds the list before updating the left-panel
            // labels.
            _thiepListPanel.ExcelChanged += (s, e) =>
            {
                if (cmbFieldCount.SelectedItem != null)
                {
                    int fc = (int)cmbFieldCount.SelectedItem;
                    try
                    {
                        _excelData = ExcelReader.Read(_thiepListPanel.ExcelFilePath, fc);
                        RefreshDanhSachTab();
                        string fileName = Path.GetFileName(_thiepListPanel.ExcelFilePath);
                        lblExcelInfo.Text = $"{_excelData.Count}  dòng mới";
                        lblExcelInfo.ForeColor = Color.Green;
                        btnExcel.Text = fileName;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Lỗi đọc Excel:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };

            _thiepListPanel.FolderChanged += (s, e) =>
            {
                // Keeps _outputFolder in step with the list panel, so later RefreshDanhSachTab
                // calls pass the folder chosen there.
                _outputFolder = _thiepListPanel.OutputFolder;
            };

            // Bắt đầu ẩn để TabControl không bị ép rộng khi panel = 0
            splitMain.FixedPanel = FixedPanel.Panel1;
            // Both events post the same call, and neither knows which comes first. The method's
            // flag makes sure the splitter is set only once.
            this.Shown += (s, e) => this.BeginInvoke(new Action(SetSplitMainLeftToMinOnce));
            splitMain.HandleCreated += (s, e) => this.BeginInvoke(new Action(SetSplitMainLeftToMinOnce));
        }
        #endregion WrapWithTabs

        #region SetSplitMainLeftToMinOnce
        private void SetSplitMainLeftToMinOnce()
        {
            // The flag is set only after a successful assignment. A call made while splitMain has
            // no width returns without setting it, so a later call can still apply.
            if (_splitMainInitialized) return;
            if (splitMain.Width <= 0) return;

            int target = splitMain.Panel1MinSize;

            // Nếu viewport quá nhỏ, tránh đặt vượt quá giới hạn SplitterDistance hợp lệ
            int maxSafe = splitMain.Width - splitMain.Panel2MinSize - splitMain.SplitterWidth;
            if (maxSafe < target)
                target = Math.Max(0, maxSafe);

            splitMain.SplitterDistance = target;
            _splitMainInitialized = true;
        }
        #endregion SetSplitMainLeftToMinOnce

        #region BuildHomeTab
        /// <summary>
        /// Builds the home page: a 150 pixel white strip at the top and a web view filling the
        /// rest. The strip holds a centred image button and an update link with an animated badge,
        /// both hidden at first.
        /// </summary>
        private async void BuildHomeTab(TabPage tab)
        {
            var pnlTop = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Color.White };
            // The web view is added to the page before the top panel further down. The Fill
            // control then takes the space left after the Top panel is docked.
            var web = new WebView2 { Dock = DockStyle.Fill };
            var btnTaoThiep = new PictureBox
            {
                Width = 300,
                SizeMode = PictureBoxSizeMode.Zoom,
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };


            var picNew = new PictureBox
            {
                Width = 50,
                Height = 50,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Visible = false
            };

            var asm = Assembly.GetExecutingAssembly();

            // Đọc GIF từ resource
            var gifStream = asm.GetManifestResourceStream("ThiepGenerator.new.gif");
            if (gifStream != null)
            {
                // The GIF's bytes are copied into a MemoryStream kept in _newGifStream. The image
                // is created from that stream, and the stream stays open for as long as the image
                // is used.
                _newGifStream = new MemoryStream();
                gifStream.CopyTo(_newGifStream);
                gifStream.Dispose();
                _newGifStream.Position = 0;
                picNew.Image = Image.FromStream(_newGifStream);
            }

            // The badge and the update link are kept in fields so they can be shown or filled in
            // after this method returns.
            _picNewVersion = picNew;

            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;
            var lnkUpdateVersion = new LinkLabel
            {
                Text = "",
                AutoSize = true,
                Visible = false,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Font = new Font("Segoe UI", 13f / scale, FontStyle.Regular),
                LinkColor = Color.Red,
                ActiveLinkColor = Color.DarkRed,
                VisitedLinkColor = Color.Red,
                BackColor = Color.Transparent
            };
            _lnkUpdateVersion = lnkUpdateVersion;

            using (var stream = asm.GetManifestResourceStream("ThiepGenerator.btnTaoThiep.png"))
            {
                if (stream != null)
                {
                    // GDI+ cần luồng mở suốt đời ảnh: chép sang Bitmap riêng trước khi đóng luồng
                    using var loaded = Image.FromStream(stream);
                    var img = new Bitmap(loaded);
                    btnTaoThiep.Image = img;
                    // Keeps the image's aspect ratio at the fixed 300 pixel width. For example, a
                    // 600 by 200 image gives a ratio of 0.333 and a height of 100.
                    double ratio = (double)img.Height / img.Width;
                    btnTaoThiep.Height = (int)(btnTaoThiep.Width * ratio); // giữ đúng tỷ lệ
                }
            }


            pnlTop.Controls.Add(btnTaoThiep);
            pnlTop.Controls.Add(picNew);
            pnlTop.Controls.Add(lnkUpdateVersion);

            // Recomputes positions on every resize. The image button is centred, the link sits 50
            // pixels from the right edge, and the badge sits 8 pixels left of the link, centred on
            // it vertically. For example, a 1000 by 150 panel with a 300 by 100 button puts the
            // button at 350, 25.
            pnlTop.Resize += (s, e) =>
            {
                btnTaoThiep.Left = (pnlTop.Width - btnTaoThiep.Width) / 2;
                btnTaoThiep.Top = (pnlTop.Height - btnTaoThiep.Height) / 2; // giữa chiều cao panel

                lnkUpdateVersion.Left = (pnlTop.Width - lnkUpdateVersion.PreferredWidth) - 50;
                lnkUpdateVersion.Top = (pnlTop.Height - lnkUpdateVersion.Height) / 2;

                picNew.Left = lnkUpdateVersion.Left - picNew.Width - 8;
                picNew.Top = lnkUpdateVersion.Top + (lnkUpdateVersion.Height - picNew.Height) / 2;
            };

            // Click vào Link để nhảy tới trang cập nhật phần mềm
            lnkUpdateVersion.LinkClicked += (s, e) =>
            {
                // The link opens nothing until _softUpdateLink holds non-blank text. With
                // UseShellExecute it opens through the system's default handler.
                if (!string.IsNullOrWhiteSpace(_softUpdateLink))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = _softUpdateLink,
                        UseShellExecute = true
                    });
                }
            };


            btnTaoThiep.Click += (s, e) =>
            {
                // tab.Parent is read at click time. By then the home page sits inside tabControl,
                // so the page lookup can succeed.
                var tabControl = tab.Parent as TabControl;
                if (tabControl != null)
                {
                    foreach (TabPage t in tabControl.TabPages)
                    {
                        // Finds the page by its visible title. That title must match the one given
                        // in WrapWithTabs, or the click does nothing.
                        if (t.Text == "Tạo thiệp")
                        {
                            tabControl.SelectedTab = t;
                            break;
                        }
                    }
                }
            };


            tab.Controls.Add(web);
            tab.Controls.Add(pnlTop);

            // The address is assigned only after the web view's core has finished initialising.
            await web.EnsureCoreWebView2Async();
            web.Source = new Uri("https://vendor.example/home.aspx");
        }
        #endregion BuildHomeTab

        #region BtnDownloadTemplate_Click
        /// <summary>
        /// Saves the embedded Excel template to a location the user chooses, then opens both the
        /// file and the folder that contains it.
        /// </summary>
        private void BtnDownloadTemplate_Click(object sender, EventArgs e)
        {
            using var sfd = new SaveFileDialog
            {
                Filter = "Excel File (*.xlsx)|*.xlsx",
                FileName = "excel-mau.xlsx"
            };

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                using (var stream = Assembly.GetExecutingAssembly()
                                            .GetManifestResourceStream("ThiepGenerator.excelmau.xlsx"))
                {
                    // If the template resource is missing, the method returns before the success
                    // message and before anything is opened.
                    if (stream == null)
                    {
                        MessageBox.Show("Không tìm thấy file template trong resource!");
                        return;
                    }

                    // FileMode.Create overwrites any existing file with the chosen name.
                    using (var fileStream = new FileStream(sfd.FileName, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(fileStream);
                    }
                }

                MessageBox.Show("Tải file mẫu thành công!");

                // Opening the file and opening the folder share one try block. If opening the file
                // fails, the folder is not opened and the error text is shown instead.
                try
                {
                    // Mở file Excel
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = sfd.FileName,
                        UseShellExecute = true
                    });

                    // Mở thư mục chứa file
                    string folderPath = Path.GetDirectoryName(sfd.FileName);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = folderPath,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không thể mở file/thư mục: " + ex.Message);
                }
            }
        }
        #endregion BtnDownloadTemplate_Click

        #region RefreshDanhSachTab

        /// <summary>
        /// Reloads the list panel with the current design settings taken from the left panel.
        /// </summary>
        private async void RefreshDanhSachTab()
        {
            await _thiepListPanel.LoadFromDb(
                _background, preview.QrPosition, (int)nudQrSize.Value,
                _textLayers.Select(l => l.Clone()).ToList(),
                _outputFolder, _privateFonts, chkShowQr.Checked,
                cmbGroupBy.SelectedIndex == 0 ? -1 : cmbGroupBy.SelectedIndex,
                (int)cmbFieldCount.SelectedItem,
                chkShowQr.Checked && cmbQrStyle.SelectedIndex == 1,
                _fontNameToPath);
        }
        #endregion RefreshDanhSachTab

        #region BuildHuongDanTab
        /// <summary>
        /// Adds a full-page web view and sets its address once the core has initialised. The caller
        /// continues at the first await.
        /// </summary>
        private async void BuildHuongDanTab(TabPage tab)
        {
            var web = new WebView2 { Dock = DockStyle.Fill };
            tab.Controls.Add(web);

            await web.EnsureCoreWebView2Async();
            web.Source = new Uri("https://vendor.example/guide.aspx");
        }
        #endregion BuildHuongDanTab

        #region BuildLienHeTab
        /// <summary>
        /// Works the same way as the guide page: the web view is added first and its address is set
        /// after initialisation.
        /// </summary>
        private async void BuildLienHeTab(TabPage tab)
        {
            var web = new WebView2 { Dock = DockStyle.Fill };
            tab.Controls.Add(web);

            await web.EnsureCoreWebView2Async();
            web.Source = new Uri("https://vendor.example/contact.aspx");
        }
        #endregion BuildLienHeTab
        #region BuildToolTab

        /// <summary>
        /// Builds the tools page as a nested owner-drawn TabControl with five tool pages. Each
        /// page's content comes from its own Build method, and changes between pages are logged.
        /// </summary>
        private void BuildToolTab(TabPage tab)
        {
            float scale;
            // The same 120 DPI baseline as the other layouts: at 96 DPI the 9 pt tab font becomes
            // 11.25 pt.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f; // 120 = DPI chuẩn hiện tại trên máy bạn

            // TabControl
            var innerTab = new TabControl
            {
                Dock = DockStyle.Fill,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                ItemSize = new Size(170, 36),
                SizeMode = TabSizeMode.Fixed,
                Font = new Font("Segoe UI", 9f / scale),
            };
            // This replaces the ItemSize set in the initializer, so headers are 300 by 44 pixels.
            innerTab.ItemSize = new Size(300, 44);

            // Draws every header on the same red background. The selected one also gets a 1 pixel
            // outline whose top corners are rounded with radius 2, starting 3 pixels below the
            // tab's top.
            innerTab.DrawItem += (s, e) =>
            {
                TabPage page = innerTab.TabPages[e.Index];
                Rectangle bounds = e.Bounds;
                bool isSelected = (innerTab.SelectedIndex == e.Index);

                // ✅ Màu nền riêng cho từng tab
                Color bgColor, textColor;
                bgColor = Color.FromArgb(221, 18, 39);
                textColor = Color.White;

                // 🎨 Nền tab
                using (var bgBrush = new SolidBrush(bgColor))
                    e.Graphics.FillRectangle(bgBrush, bounds);

                // 🧠 Bo góc mềm cho tab đang chọn
                if (isSelected)
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var path = new GraphicsPath())
                    {
                        int r = 2; // độ bo
                        path.AddArc(bounds.X, bounds.Y + 3, r * 2, r * 2, 180, 90);
                        path.AddArc(bounds.Right - r * 2, bounds.Y + 3, r * 2, r * 2, 270, 90);
                        path.AddLine(bounds.Right, bounds.Y + 3 + r, bounds.Right, bounds.Bottom);
                        path.AddLine(bounds.Right, bounds.Bottom, bounds.X, bounds.Bottom);
                        path.CloseAllFigures();
                        using (var pen = new Pen(Color.FromArgb(230, 0, 0), 1))
                            e.Graphics.DrawPath(pen, path);
                    }
                }

                // ✏️ Chữ và emoji
                using (var textBrush = new SolidBrush(textColor))
                {
                    // There are five entries, indexed by TabPages position. Pages are added in a
                    // different order from the one they are built in, so entry 2 belongs to the
                    // reader page, which is added third.
                    string[] emojis = { "💯", "🪨", "🔎", "⊞", "🔗" };
                    var g = e.Graphics;
                    g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

                    // The gap between emoji and title is 6 pixels at 120 DPI and shrinks as DPI
                    // rises. At 144 DPI it is 5 pixels.
                    float spacing = 6 / scale;

                    // 1) Emoji
                    bool emojiFontExists = System.Drawing.FontFamily.Families
                            .Any(f => f.Name.Equals("Segoe UI Emoji", StringComparison.OrdinalIgnoreCase));

                    float scaleFactor = e.Graphics.DpiX / 120f;
                    float emojiSize = 11f / scaleFactor;
                    float textSize = 10f / scaleFactor;
                    using var fontEmoji = emojiFontExists
                            ? new Font("Segoe UI Emoji", emojiSize)
                            : new Font("Segoe UI", emojiSize); // fallback nếu máy không có font emoji

                    using var fontText = isSelected
                            ? new Font("Segoe UI", textSize, FontStyle.Bold)
                            : new Font("Segoe UI", textSize, FontStyle.Bold);

                    SizeF emojiSizeF = g.MeasureString(emojis[e.Index], fontEmoji);
                    SizeF textSizeF = g.MeasureString(page.Text, fontText);

                    float totalWidth = emojiSizeF.Width + spacing + textSizeF.Width;
                    float xStart = bounds.X + (bounds.Width - totalWidth) / 2f;
                    // As in the main tabs, the block is centred horizontally and centred 2 pixels
                    // above the middle of the tab.
                    float yStart = bounds.Y + (bounds.Height - 4) / 2f;

                    g.DrawString(
                        emojis[e.Index],
                        fontEmoji,
                        textBrush,
                        new PointF(xStart, yStart - emojiSizeF.Height / 2f)
                    );
                    g.DrawString(
                        page.Text,
                        fontText,
                        textBrush,
                        new PointF(xStart + emojiSizeF.Width + spacing, yStart - textSizeF.Height / 2f)
                    );
                }
            };

            // Tabs
            var tabRandomCode = new TabPage("Tạo mã ngẫu nhiên hàng loạt")
            {
                Padding = new Padding(0),
                BackColor = Color.FromArgb(248, 248, 252)
            };

            // Tools
            BuildRandomCodeTool(tabRandomCode);

            var tabReader = new TabPage("Check QR Code")
            {
                Padding = new Padding(0),
                BackColor = Color.FromArgb(248, 248, 252)
            };

            BuildQrReaderTool(tabReader);

            var tabQr = new TabPage("Tạo QR Code")
            {
                Padding = new Padding(0),
                BackColor = Color.FromArgb(248, 248, 252)
            };

            BuildQrGeneratorTool(tabQr);

            var tabQrBatch = new TabPage("Tạo QR hàng loạt")
            {
                Padding = new Padding(0),
                BackColor = Color.FromArgb(248, 248, 252)
            };
            BuildQrBatchTool(tabQrBatch);

            // Tạo TabPage
            var tabShortLink = new TabPage("Rút gọn link")
            {
                Padding = new Padding(0),
                BackColor = Color.FromArgb(248, 248, 252)
            };

            BuildRutGonLinkTab(tabShortLink);

            // This order sets each page's index, and that index is used for the emoji lookup in
            // DrawItem.
            innerTab.TabPages.Add(tabRandomCode);
            innerTab.TabPages.Add(tabQr);
            innerTab.TabPages.Add(tabReader);
            innerTab.TabPages.Add(tabQrBatch);
            innerTab.TabPages.Add(tabShortLink);
            tab.Controls.Add(innerTab);


            innerTab.SelectedIndexChanged += (s, e) =>
            {
                // The logging task is discarded rather than awaited, so switching tabs never waits
                // for it.
                _ = ApiClient.LogThaoTacAsync($"Chuyển sang Tab: {innerTab.SelectedTab.Text}");
            };
        }
        #endregion BuildToolTab
    }
}
