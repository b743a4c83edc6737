/*
 * Builds two tabs of the main form: one hosts a WebView2 page whose pop-ups open in the default
 * browser, and one is a form for batch QR code generation. BuildQrBatchTool keeps the user's
 * choices (template, colour, Excel path, output folder) in local variables captured by event
 * lambdas. The "TẠO QR CODE" click reads those variables at click time and passes them to
 * ProcessQrBatch. ProcessQrBatch puts them in a QrPageState and runs its Generate method.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using ClosedXML.Excel;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Oauth2.v2;
using Google.Apis.Services;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using ZXing;
using ZXing.Windows.Compatibility;
using System.IO;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Net.Http;
using Size = System.Drawing.Size;
using Color = System.Drawing.Color;
using Brushes = System.Drawing.Brushes;
using DashStyle = System.Drawing.Drawing2D.DashStyle;
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace ThiepGenerator
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The method is async void so it can await WebView2 start-up from UI construction code;
        /// callers cannot await it or catch its exceptions.
        /// </summary>
        private async void BuildRutGonLinkTab(TabPage tab)
        {
            var web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
            tab.Controls.Add(web);

            // CoreWebView2 is only usable after this await completes, so the handler below and the
            // Source assignment must come after it.
            await web.EnsureCoreWebView2Async();

            // Pop-up & new-tab: mở bằng trình duyệt mặc định
            web.CoreWebView2.NewWindowRequested += (s, e) =>
            {
                // Marking the request handled stops WebView2 from opening its own window; the link
                // is handed to the shell instead, or dropped.
                e.Handled = true;
                try
                {
                    // Only absolute http or https targets are launched; relative, malformed or
                    // other-scheme URIs are ignored.
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) &&
                        (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(new ProcessStartInfo { FileName = target.AbsoluteUri, UseShellExecute = true });
                    }
                }
                catch { }
            };

            // The pop-up handler is attached before navigation starts, so it already covers the
            // first page load.
            web.Source = new Uri("https://shortlink.example/rutgonlink.aspx");
        }


        private void BuildQrBatchTool(TabPage tab)
        {
            // Fonts below are divided by DpiX/120 so their final size follows the screen DPI: at
            // 96 DPI scale is 0.8 and a 14pt title becomes 17.5pt, while at 144 DPI it becomes
            // about 11.7pt.
            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;
            var pageScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(248, 248, 252)
            };

            var card = new Panel { BackColor = Color.White, Dock = DockStyle.Fill };
            card.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, card.ClientRectangle, Color.FromArgb(230, 230, 235), ButtonBorderStyle.Solid);

            // --- TIÊU ĐỀ ---
            var lblTitle = new Label
            {
                Text = "CHỌN MẪU QR CODE",
                Font = new Font("Segoe UI", 14 / scale, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 0, 0),
                AutoSize = true,
                Location = new Point(20, 20)
            };

            // One writer renders both preview images; with Margin 1 the QR has a thin quiet zone.
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 300, Margin = 1 }
            };

            // --- MẪU 1: CHỈ QR ---
            Panel pnlOnlyQr = new Panel { Size = new Size(256, 256), Location = new Point(20, 60), BackColor = Color.Red, Padding = new Padding(3) };
            // Each template is a PictureBox inside a coloured panel; the 3px padding lets the
            // panel's BackColor show as a frame, which marks the selected template.
            PictureBox picOnly = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = writer.Write("QRCode"), Cursor = Cursors.Hand, BackColor = Color.White };
            pnlOnlyQr.Controls.Add(picOnly);

            // --- MẪU 2: QR + TEXT 001 ---
            Bitmap baseQr = writer.Write("QRCode");
            // The text template adds 30px below the QR. For a 300x300 code the bitmap is 300x330.
            Bitmap bmpText = new Bitmap(baseQr.Width, baseQr.Height + 30);
            using (Graphics g = Graphics.FromImage(bmpText))
            {
                g.Clear(Color.White);
                g.DrawImage(baseQr, 0, 0);
                using (Font font = new Font("Segoe UI", 20 / scale, FontStyle.Bold))
                {
                    // The text box starts 10px above the QR's bottom edge and is 40px tall, so it
                    // ends exactly at the new bitmap's bottom (290 + 40 = 330 in the example).
                    g.DrawString("001", font, Brushes.Black, new RectangleF(0, baseQr.Height - 10, baseQr.Width, 40), new StringFormat { Alignment = StringAlignment.Center });
                }
            }

            Panel pnlQrText = new Panel { Size = new Size(256, 256), Location = new Point(240, 60), BackColor = Color.LightGray, Padding = new Padding(3) };
            PictureBox picText = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = bmpText, Cursor = Cursors.Hand, BackColor = Color.White };
            pnlQrText.Controls.Add(picText);

            // showText is shared by closure: the click handlers set it through updateTemplate, and
            // the generate button reads it when clicked.
            bool showText = false;
            Action<bool> updateTemplate = (isTextOn) =>
            {
                showText = isTextOn;
                pnlOnlyQr.BackColor = !isTextOn ? Color.Red : Color.LightGray;
                pnlQrText.BackColor = isTextOn ? Color.Red : Color.LightGray;
            };

            // Sự kiện Click Mẫu 1
            picOnly.Click += (s, e) => updateTemplate(false);
            // Sự kiện Click Mẫu 2
            picText.Click += (s, e) => updateTemplate(true);
            // Starting with false selects the QR-only template, so the red frame and showText
            // agree before any click.
            updateTemplate(false);

            // --- CHỌN MÀU QR ---
            Color currentColor = Color.Black;
            Label lblColorPrompt = new Label { Text = "Chọn màu cho mã QR CODE:", Font = new Font("Segoe UI", 10 / scale), AutoSize = true, Location = new Point(20, 280) };
            Button btnColor = new Button { Size = new Size(50, 26), Location = new Point(270, 276), BackColor = Color.Black, FlatStyle = FlatStyle.Flat };
            btnColor.FlatAppearance.BorderSize = 1;
            // The colour is changed only when the dialog returns OK; cancelling keeps the previous
            // colour. The default is black.
            btnColor.Click += (s, e) => { using (ColorDialog cd = new ColorDialog()) if (cd.ShowDialog() == DialogResult.OK) { currentColor = cd.Color; btnColor.BackColor = cd.Color; } };

            // --- CHỌN FILE ---
            Label lblFile = new Label { Text = "Tải lên file của bạn:", Font = new Font("Segoe UI", 10 / scale), AutoSize = true, Location = new Point(20, 320) };
            // The path stays empty until a file is picked, and an empty path is passed through to
            // ProcessQrBatch unchanged.
            string excelPath = "";
            Button btnBrowse = new Button
            {
                Text = "Chọn file",
                Size = new Size(100, 32),
                Location = new Point(20, 348),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(220, 0, 0),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10 / scale, FontStyle.Bold)
            };
            btnBrowse.FlatAppearance.BorderSize = 0;

            Label lblFileName = new Label
            {
                Text = "Chưa có file nào được chọn",
                Font = new Font("Segoe UI", 9 / scale, FontStyle.Italic),
                ForeColor = Color.Gray,
                AutoSize = true,
                Location = new Point(130, 356)
            };

            btnBrowse.Click += (s, e) =>
            {
                using var ofd = new OpenFileDialog { Filter = "Excel|*.xlsx" };
                // The full path is kept for processing; only the file name is shown in the label.
                if (ofd.ShowDialog() == DialogResult.OK) { excelPath = ofd.FileName; lblFileName.Text = Path.GetFileName(ofd.FileName); }
            };

            // --- THƯ MỤC XUẤT ---
            string outputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "QROutput");
            // The default folder is QROutput on the user's Desktop; nothing here creates it.
            Label lblFolder = new Label { Text = "Thư mục xuất:", Font = new Font("Segoe UI", 10 / scale), AutoSize = true, Location = new Point(20, 396) };

            Button btnFolder = new Button
            {
                Text = "Chọn thư mục",
                Size = new Size(180, 32),
                Location = new Point(20, 422),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(100, 60, 220),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10 / scale, FontStyle.Bold)
            };
            btnFolder.FlatAppearance.BorderSize = 0;

            Label lblFolderPath = new Label
            {
                Text = outputFolder,
                Font = new Font("Segoe UI", 9 / scale),
                ForeColor = Color.DarkGreen,
                AutoSize = true,
                Location = new Point(210, 430)
            };

            btnFolder.Click += (s, e) =>
            {
                using var fbd = new FolderBrowserDialog();
                // The existing folder is preselected only when it exists, so the dialog is not
                // handed a missing path.
                if (Directory.Exists(outputFolder)) fbd.SelectedPath = outputFolder;
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    outputFolder = fbd.SelectedPath;
                    lblFolderPath.Text = outputFolder;
                }
            };

            // --- NÚT TẠO VÀ THÔNG BÁO ---
            Button btnTao = new Button { Text = "TẠO QR CODE", Location = new Point(20, 472), Width = 560, Height = 50, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(220, 0, 0), ForeColor = Color.White, Font = new Font("Segoe UI", 12 / scale, FontStyle.Bold) };
            btnTao.FlatAppearance.BorderSize = 0;
            Label lblProgress = new Label { Text = "", Font = new Font("Segoe UI", 9 / scale), ForeColor = Color.Blue, AutoSize = true, Location = new Point(20, 530) };

            // --- LINK FILE MẪU EXCEL ---
            LinkLabel llMauExcel = new LinkLabel
            {
                Text = "Tải file mẫu",
                Font = new Font("Segoe UI", 10 / scale, FontStyle.Bold),
                LinkColor = Color.FromArgb(220, 0, 0),
                AutoSize = true,
                Location = new Point(20, 560)
            };

            // Creates a sample workbook: sheet "DuLieu", header "MaQR" in A1 and the codes 001–003
            // in A2:A4, then opens the saved file with its associated program.
            llMauExcel.LinkClicked += (s, e) =>
            {
                using (var sfd = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = "FileMauQR.xlsx" })
                {
                    // Cancelling the save dialog leaves without creating any workbook.
                    if (sfd.ShowDialog() != DialogResult.OK) return;
                    using (var wb = new ClosedXML.Excel.XLWorkbook())
                    {
                        var sh = wb.Worksheets.Add("DuLieu");
                        sh.Cell(1, 1).Value = "MaQR";
                        sh.Cell(2, 1).Value = "001";
                        sh.Cell(3, 1).Value = "002";
                        sh.Cell(4, 1).Value = "003";
                        sh.Column(1).AdjustToContents();
                        wb.SaveAs(sfd.FileName);

                        // TỰ ĐỘNG MỞ FILE SAU KHI LƯU
                        Process.Start(new ProcessStartInfo { FileName = sfd.FileName, UseShellExecute = true });
                    }
                }
            };
            // The lambda reads excelPath, outputFolder, currentColor and showText when it runs,
            // not when it is created, so the latest choices are used.
            btnTao.Click += (s, e) => ProcessQrBatch(excelPath, outputFolder, currentColor, showText, btnTao, lblProgress);

            // --- ADD VÀO CARD ---
            card.Controls.AddRange(new Control[] {
                lblTitle, pnlOnlyQr, pnlQrText, lblColorPrompt, btnColor,
                lblFile, btnBrowse, lblFileName, lblFolder, btnFolder, lblFolderPath,
                btnTao, lblProgress, llMauExcel
            });

            // Centres a 560px-wide column in the card. For a card 800px wide, cX = 120, the title
            // and the Tạo button sit at 120, and the text template sits at 390. Controls not
            // listed keep their original Left.
            card.Resize += (s, e) => { int cX = (card.Width - 560) / 2; lblTitle.Left = cX; pnlOnlyQr.Left = cX; pnlQrText.Left = cX + 270; btnColor.Left = cX + 270; lblFileName.Left = cX + 120; lblFolderPath.Left = cX + 190; btnTao.Left = cX; lblProgress.Left = cX; };

            pageScroll.Controls.Add(card);
            tab.Controls.Add(pageScroll);
        }

        // Nút "TẠO QR CODE": việc tạo hàng loạt nằm ở QrPageState.Generate
        private void ProcessQrBatch(string excelPath, string outputFolder, Color color, bool showText, Button btnTao, Label lblProgress)
        {
            // Uses the same DpiX/120 factor as the form layout, so QrPageState gets the same scale
            // value.
            float dpiScale;
            using (Graphics g = CreateGraphics()) dpiScale = g.DpiX / 120f;
            // All user choices and the controls to update go into one state object; owner points
            // back to this form.
            var state = new QrPageState
            {
                owner = this,
                excelPath = excelPath,
                outputFolder = outputFolder,
                currentColor = color,
                showText = showText,
                btnTao = btnTao,
                lblProgress = lblProgress,
                scale = dpiScale
            };
            // Generate has an event-handler signature, so it is called directly with the button as
            // sender and empty event args.
            state.Generate(btnTao, EventArgs.Empty);
        }
    }
}
