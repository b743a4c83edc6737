/*
 * Builds the QR code tab as two side-by-side cards: the left card collects the content type,
 * caption template, colour and input text, and the right card shows a preview and saves it. All
 * state lives in local variables captured by the event lambdas: currentType, showText,
 * currentColor and currentQr. The create button and the colour dialog both run generateQr, which
 * validates the input for the chosen type, encodes it with ZXing, optionally adds a caption band,
 * and recolours dark pixels. It then swaps the result into the preview and keeps a separate clone
 * for saving. Resize handlers re-centre the controls of each card around its midpoint.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Oauth2.v2;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ZXing;
using ClosedXML;
using ClosedXML.Excel;
using ZXing.Windows;
using ZXing.Windows.Compatibility;
using ZXing.QrCode;
using ZXing.Common;
using System.Data.Common;



namespace ThiepGenerator
{
    public partial class MainForm : Form
    {






        // =====================================================
        // QR CODE GENERATOR
        // =====================================================

        private void BuildQrGeneratorTool(TabPage tab)
        {
            // Font sizes below are divided by this factor, so text stays near its nominal size in
            // pixels: at 96 DPI scale is 0.8 and a 20-point font becomes 25, at 120 DPI it stays
            // 20, and at 144 DPI it becomes about 16.7.
            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 120f;

            // Two equal 50% columns hold the left input card and the right preview card.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                BackColor = Color.FromArgb(248, 248, 252),
                Padding = new Padding(20)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            // Card trái

            Panel cardLeft = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 10, 0)
            };
            // Paints the card as a white rounded rectangle with a light 1px border; the rectangle
            // is one pixel smaller than the panel so the right and bottom border edges fall inside
            // the client area, and the path and pen are disposed after each paint.
            cardLeft.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                var rc = new Rectangle(0, 0, cardLeft.Width - 1, cardLeft.Height - 1);

                using (var gp = RoundedRect(rc, 12))
                {
                    e.Graphics.FillPath(Brushes.White, gp);

                    using (var pen = new Pen(Color.FromArgb(230, 230, 235), 1))
                        e.Graphics.DrawPath(pen, gp);
                }
            };

            // Tab chọn loại QR
            Button btnWeb = new Button
            {
                Text = "Website",
                Size = new Size(160, 44),
                Location = new Point(20, 20),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(220, 0, 0),
                ForeColor = Color.White
            };

            Button btnText = new Button
            {
                Text = "Văn bản",
                Size = new Size(160, 44),
                Location = new Point(190, 20),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.WhiteSmoke
            };

            Button btnPhone = new Button
            {
                Text = "Số điện thoại",
                Size = new Size(160, 44),
                Location = new Point(360, 20),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.WhiteSmoke
            };

            // The three type buttons act as a tab strip; the active one is red with white text and
            // the others are WhiteSmoke, which the click handlers further down keep in sync.
            btnWeb.FlatAppearance.BorderSize = 1;
            btnText.FlatAppearance.BorderSize = 1;
            btnPhone.FlatAppearance.BorderSize = 1;
            
            // Tạo QR Code demo

            string currentType = "web";


            // Each template thumbnail sits in a panel whose 3px padding leaves its BackColor
            // visible as a frame around the picture, and a red frame marks the selected template.
            Panel pnlOnlyQr = new Panel
            {
                Size = new Size(336, 336),
                Location = new Point(20, 90),
                BackColor = Color.Red,
                Padding = new Padding(3)
            };

            PictureBox picOnlyQr = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };

            pnlOnlyQr.Controls.Add(picOnlyQr);


            Panel pnlQrText = new Panel
            {
                Size = new Size(336, 336),
                Location = new Point(380, 90),
                BackColor = Color.LightGray,
                Padding = new Padding(3)
            };

            PictureBox picQrText = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };

            pnlQrText.Controls.Add(picQrText);

            // This writer only renders the two fixed thumbnails; generateQr creates its own writer
            // with larger dimensions.
            BarcodeWriter writer = new BarcodeWriter
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new EncodingOptions
                {
                    Width = 300,
                    Height = 300,
                    Margin = 1
                }
            };

            picOnlyQr.Image = writer.Write("QRCode");

            using Bitmap textQrBmp = writer.Write("QRCode");

            // The captioned thumbnail is 40px taller than the code, so a 300 by 300 code yields a
            // 300 by 340 image.
            Bitmap combined = new Bitmap(
                textQrBmp.Width,
                textQrBmp.Height + 40);

            using (Graphics g = Graphics.FromImage(combined))
            {
                g.Clear(Color.White);

                g.DrawImage(textQrBmp, 0, 0);

                using (Font f = new Font("Segoe UI", 20f / scale, FontStyle.Bold))
                {
                    StringFormat sf = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };

                    // The "001" caption band starts 10px above the bottom of the code image,
                    // overlapping its white margin, and is 40px tall, so it ends 30px into the
                    // extra strip.
                    g.DrawString("001",
                        f,
                        Brushes.Black,
                        new RectangleF(
                            0,
                            textQrBmp.Height - 10,
                            textQrBmp.Width,
                            40),
                        sf);
                }
            }

            picQrText.Image = combined;

            // Read by generateQr to decide whether a caption band is added; changing it does not
            // regenerate the preview until the next create or colour change.
            bool showText = false;

            // Sets the flag and swaps the frame colours so exactly one thumbnail shows red.
            Action<bool> updateTemplate = isText =>
            {
                showText = isText;
                pnlOnlyQr.BackColor = isText ? Color.LightGray : Color.Red;
                pnlQrText.BackColor = isText ? Color.Red : Color.LightGray;
            };

            picOnlyQr.Click += (s, e) => updateTemplate(false);
            picQrText.Click += (s, e) => updateTemplate(true);

            // Starts with the plain QR template selected.
            updateTemplate(false);

            // Chọn màu QR
            Label lblColor = new Label
            {
                Text = "Chọn màu QR CODE:",
                AutoSize = true,
                Font = new Font("Segoe UI", 10f / scale),
                Location = new Point(20, 450)
            };

            // Every dark pixel of a generated image is replaced with this colour; the swatch
            // button mirrors it.
            Color currentColor = Color.Black;

            Button btnColor = new Button
            {
                Size = new Size(60, 30),
                Location = new Point(210, 445),
                BackColor = currentColor
            };


            // The label doubles as the validation message: on bad input its text and colour
            // change, and a successful generation restores the prompt for the current type.
            Label lblInput = new Label
            {
                Text = "Nhập website (URL)",
                Font = new Font("Segoe UI", 11f / scale, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 0, 0),
                AutoSize = true,
                Location = new Point(20, 520)
            };

            TextBox txtInput = new TextBox
            {
                Location = new Point(20, 560),
                Width = 700,
                Height = 35,
                Font = new Font("Segoe UI", 11f / scale)
            };

            Button btnCreate = new Button
            {
                Text = "TẠO QR CODE",
                Location = new Point(20, 620),
                Size = new Size(700, 50),
                BackColor = Color.FromArgb(220, 0, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12f / scale, FontStyle.Bold),
            };

            // Card phải
            Panel cardRight = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Margin = new Padding(10, 0, 0, 0)
            };
            // Same rounded-card painting as the left card.
            cardRight.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                var rc = new Rectangle(0, 0, cardRight.Width - 1, cardRight.Height - 1);

                using (var gp = RoundedRect(rc, 12))
                {
                    e.Graphics.FillPath(Brushes.White, gp);

                    using (var pen = new Pen(Color.FromArgb(230, 230, 235), 1))
                        e.Graphics.DrawPath(pen, gp);
                }
            };
            Label lblPreview = new Label
            {
                Text = "XEM TRƯỚC QR CODE",
                Font = new Font("Segoe UI", 16f / scale, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 0, 0),
                AutoSize = true,
                Location = new Point(150, 50)
            };
            // The 600px result is shown scaled down to fit this 220 by 220 box.
            PictureBox picPreview = new PictureBox
            {
                Size = new Size(220, 220),
                Location = new Point(180, 130),
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom
            };

            Button btnSave = new Button
            {
                Text = "Tải về",
                Size = new Size(140, 50),
                Location = new Point(220, 390),
                BackColor = Color.FromArgb(220, 0, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11f / scale, FontStyle.Bold),
            };

            // Holds a clone of the last generated image for saving, independent of the bitmap the
            // preview displays; it stays null until the first successful generation, which keeps
            // the save button inert.
            Bitmap currentQr = null;

            Action generateQr = () =>
            {
                try
                {
                    string value = txtInput.Text.Trim();

                    // Empty or whitespace input returns silently, leaving the previous preview and
                    // saved image untouched.
                    if (string.IsNullOrWhiteSpace(value))
                        return;

                    // Kiểm tra Website
                    if (currentType == "web" &&
                        (!Uri.TryCreate(value, UriKind.Absolute, out Uri uriTest) ||
                         (uriTest.Scheme != Uri.UriSchemeHttp &&
                          uriTest.Scheme != Uri.UriSchemeHttps)))
                    {
                        lblInput.ForeColor = Color.OrangeRed;
                        lblInput.Text = "Vui lòng nhập đúng định dạng URL!";
                        return;
                    }

                    // Kiểm tra số điện thoại VN
                    if (currentType == "phone")
                    {
                        // Accepts exactly ten digits starting with 0 followed by 3, 5, 7, 8 or 9:
                        // "0912345678" passes, while "0212345678", "+84912345678" and numbers with
                        // spaces fail. Text input has no check.
                        string pattern =
                            @"^(0[35789])[0-9]{8}$";

                        if (!Regex.IsMatch(value, pattern))
                        {
                            lblInput.ForeColor = Color.OrangeRed;
                            lblInput.Text = "Số điện thoại không hợp lệ!";
                            return;
                        }
                    }

                    // Reached only after validation passes, so any earlier error colour and
                    // message are replaced with the normal prompt for the current type.
                    lblInput.ForeColor = Color.FromArgb(220, 0, 0);

                    lblInput.Text =
                        currentType == "web"
                            ? "Nhập website (URL)"
                            : currentType == "phone"
                                ? "Nhập số điện thoại"
                                : "Nhập văn bản";

                    // With the caption template the code is requested at 600 by 520 and the 80px
                    // band brings the final image to 600 by 600; without it the code is 600 by
                    // 600. The width is 600 in both branches.
                    int qrSize = 600;

                    int textHeight = 80;

                    BarcodeWriter writer = new BarcodeWriter
                    {
                        Format = ZXing.BarcodeFormat.QR_CODE,

                        Options = new EncodingOptions
                        {
                            Width = showText ? qrSize : qrSize,
                            Height = showText ? qrSize - textHeight : qrSize,
                            Margin = 2
                        }
                    };
                    // Encodes the trimmed input again, which matches the validated value.
                    Bitmap qrBmp = writer.Write(txtInput.Text.Trim());

                    Bitmap result;

                    if (showText)
                    {
                        // The caption image is the code height plus textHeight; the band rectangle
                        // below starts 30px above the code's bottom edge, inside its white margin,
                        // so with a 520px code the text is centred between y 490 and 570.
                        result = new Bitmap(
                            qrBmp.Width,
                            qrBmp.Height + textHeight);

                        using (Graphics g = Graphics.FromImage(result))
                        {
                            g.Clear(Color.White);

                            g.DrawImage(qrBmp, 0, 0);

                            using (Font f = new Font(
                                "Segoe UI",
                                40f / scale,
                                FontStyle.Bold))
                            {
                                StringFormat sf = new StringFormat
                                {
                                    Alignment = StringAlignment.Center,
                                    LineAlignment = StringAlignment.Center
                                };

                                // The caption uses the text box content as typed, untrimmed,
                                // centred both ways and clipped to the band if too long.
                                g.DrawString(
                                    txtInput.Text,
                                    f,
                                    Brushes.Black,
                                    new RectangleF(
                                        0,
                                        qrBmp.Height - 30,
                                        result.Width,
                                        textHeight),
                                    sf);
                            }
                        }
                        // The code bitmap has been copied into result and is no longer needed; in
                        // the plain branch result is that same bitmap, so nothing is disposed
                        // there.
                        qrBmp.Dispose();
                    }
                    else
                    {
                        result = qrBmp;
                    }

                    // Chuyển màu QR
                    for (int y = 0; y < result.Height; y++)
                    {
                        // Scans every pixel of the image, 360,000 for 600 by 600, and replaces any
                        // pixel whose red channel is below 128 with the chosen colour. This covers
                        // the dark modules and the dark parts of caption text; white background
                        // and light anti-aliased edges keep their colour. Each run starts from a
                        // freshly encoded black image, so recolouring never builds on an earlier
                        // colour.
                        for (int x = 0; x < result.Width; x++)
                        {
                            Color px = result.GetPixel(x, y);

                            if (px.R < 128)   // đen
                            {
                                result.SetPixel(x, y, currentColor);
                            }
                        }
                    }

                    // The previous saved clone and the previous preview bitmap are disposed before
                    // being replaced, so repeated generations do not accumulate bitmaps.
                    currentQr?.Dispose();
                    picPreview.Image?.Dispose();

                    // The preview owns result and the save button uses this clone, so disposing
                    // one on the next generation never affects the other.
                    currentQr = (Bitmap)result.Clone();

                    picPreview.Image = result;
                }
                catch (Exception ex)
                {
                    // Any failure in validation, encoding or drawing, such as an encoder error for
                    // input it cannot encode, is reported in a message box, and the earlier
                    // preview stays in place.
                    MessageBox.Show("Lỗi tạo QR Code:\n" + ex.Message);
                }
            };

            // Sự kiện nút Tạo QR
            btnCreate.Click += (s, e) => generateQr();

            // nút chọn màu
            btnColor.Click += (s, e) =>
            {
                // The dialog opens on the current colour; only OK updates the colour and swatch
                // and regenerates, which returns quietly if the input box is empty.
                using (ColorDialog cd = new ColorDialog())
                {
                    cd.Color = currentColor;

                    if (cd.ShowDialog() == DialogResult.OK)
                    {
                        currentColor = cd.Color;
                        btnColor.BackColor = cd.Color;

                        generateQr();
                    }
                }
            };

            btnWeb.Click += (s, e) =>
            {
                // Switching type changes the validation rule and prompt used by the next
                // generation but does not regenerate the existing preview.
                currentType = "web";
                lblInput.Text = "Nhập website (URL)";

                btnWeb.BackColor = Color.FromArgb(220, 0, 0);
                btnWeb.ForeColor = Color.White;

                btnText.BackColor = Color.WhiteSmoke;
                btnText.ForeColor = Color.Black;

                btnPhone.BackColor = Color.WhiteSmoke;
                btnPhone.ForeColor = Color.Black;
            };

            btnText.Click += (s, e) =>
            {
                currentType = "text";
                lblInput.Text = "Nhập văn bản";

                btnText.BackColor = Color.FromArgb(220, 0, 0);
                btnText.ForeColor = Color.White;

                btnWeb.BackColor = Color.WhiteSmoke;
                btnWeb.ForeColor = Color.Black;

                btnPhone.BackColor = Color.WhiteSmoke;
                btnPhone.ForeColor = Color.Black;
            };

            btnPhone.Click += (s, e) =>
            {
                currentType = "phone";
                lblInput.Text = "Nhập số điện thoại";

                btnPhone.BackColor = Color.FromArgb(220, 0, 0);
                btnPhone.ForeColor = Color.White;

                btnWeb.BackColor = Color.WhiteSmoke;
                btnWeb.ForeColor = Color.Black;

                btnText.BackColor = Color.WhiteSmoke;
                btnText.ForeColor = Color.Black;
            };

            btnSave.Click += (s, e) =>
            {
                // Nothing to save until a generation has succeeded.
                if (currentQr == null)
                    return;

                using (SaveFileDialog sfd = new SaveFileDialog())
                {


                    sfd.Filter = "PNG|*.png";
                    // The suggested name appends the current time and date in hour, minute,
                    // second, day, month and four-digit year order, so each save in a different
                    // second gets a distinct default.
                    sfd.FileName = "QRCode"+DateTime.Now.ToString("HHmmssddMMyyyy")+".png";

                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        // Saves the stored clone rather than the preview's bitmap.
                        currentQr.Save(
                            sfd.FileName,
                            System.Drawing.Imaging.ImageFormat.Png);

                        MessageBox.Show("Đã lưu QR Code!");
                        // UseShellExecute lets the system open the PNG with its default viewer,
                        // since a plain file path cannot be started as an executable.
                        System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = sfd.FileName,
                            UseShellExecute = true
                        });
                    }
                }
            };

            // Thêm vào panel trái

            cardLeft.Controls.AddRange(new Control[]
            {
                btnWeb,
                btnText,
                btnPhone,
                pnlOnlyQr,
                pnlQrText,
                lblColor,
                btnColor,
                lblInput,
                txtInput,
                btnCreate
            });

            // Thêm vào panel phải

            cardRight.Controls.AddRange(new Control[]
            {
                lblPreview,
                picPreview,
                btnSave
            });

            // Auto-layout trái

            cardLeft.Resize += (s, e) =>
            {
                // Positions are computed from the card's midpoint. Until the first Resize,
                // controls keep the fixed Locations from their initializers.
                int mid = cardLeft.Width / 2;

                // Three 160px buttons plus two 10px gaps give 500. On an 800px card, mid is 400,
                // so the buttons start at 150, 320 and 490.
                int totalBtn =
                    btnWeb.Width +
                    btnText.Width +
                    btnPhone.Width + 20;

                btnWeb.Left = mid - totalBtn / 2;

                btnText.Left = btnWeb.Right + 10;
                btnPhone.Left = btnText.Right + 10;

                // The thumbnails sit 30px apart, one on each side of the midpoint: on an 800px
                // card the 336px panels start at 49 and 415.
                pnlOnlyQr.Left =
                    mid - pnlOnlyQr.Width - 15;

                pnlQrText.Left =
                    mid + 15;

                pnlOnlyQr.Top = btnWeb.Bottom + 20;
                pnlQrText.Top = pnlOnlyQr.Top;

                // The colour label and swatch are centred as one group; the label is AutoSize, so
                // its width comes from its text and font.
                lblColor.Left =
                    mid - ((lblColor.Width + 10 + btnColor.Width) / 2);

                lblColor.Top =
                    pnlQrText.Bottom + 20;

                btnColor.Left =
                    lblColor.Right + 10;

                btnColor.Top =
                    lblColor.Top - 2;
                // The input box and create button stretch to the card width, leaving 20px on each
                // side.
                txtInput.Width =
                    cardLeft.Width - 40;

                btnCreate.Width =
                    cardLeft.Width - 40;

                txtInput.Left = 20;
                btnCreate.Left = 20;
                lblInput.Left = 20;
                // The vertical chain runs from the thumbnails down through the colour row, label,
                // input box and create button; each Top reads the Bottom of the control above, so
                // these assignments must stay in this order.
                lblInput.Top = lblColor.Bottom + 20;
                txtInput.Top = lblInput.Bottom + 8;
                btnCreate.Top = txtInput.Bottom + 16;
            };

            // Auto-layout phải

            cardRight.Resize += (s, e) =>
            {
                // Centres the preview title, image and save button horizontally and stacks them
                // with fixed gaps below the title.
                int midRight = cardRight.Width / 2;

                lblPreview.Left =
                    midRight - lblPreview.Width / 2;

                picPreview.Left =
    midRight - picPreview.Width / 2;

                picPreview.Top =
                    lblPreview.Bottom + 20;

                btnSave.Left =
    midRight - (btnSave.Width / 2);

                btnSave.Top =
                    picPreview.Bottom + 24;
            };

            // Thêm root panels

            root.Controls.Add(cardLeft, 0, 0);
            // The cards go into columns 0 and 1 of the single row.
            root.Controls.Add(cardRight, 1, 0);

            // The root fills the tab, and its 20px padding surrounds both cards.
            tab.Controls.Add(root);
        }
    }
}
