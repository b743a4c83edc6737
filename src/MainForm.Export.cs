/*
 * Renders one card preview from the current editor state and opens the output folder, and switches
 * to the list tab on request. The preview handler disables its button, snapshots layers,
 * background and QR settings on the UI thread, and renders a JPEG on a worker thread. Its finally
 * block always restores the button.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ThiepGenerator
{
    public partial class MainForm : Form
    {
        private async void btnPreviewThiep_Click(object? sender, EventArgs e)
        {
            if (_background == null)
            {
                MessageBox.Show("Vui lòng chọn hình nền trước!",
                    "Thiếu hình nền", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            btnPreviewThiep.Enabled = false;
            btnPreviewThiep.Text = "Đang tạo...";
            try
            {
                // Clones and a bitmap copy let the worker thread render without touching objects
                // the UI may change meanwhile.
                var layerSnap = _textLayers.Select(l => l.Clone()).ToList();
                using var bgCopy = new Bitmap(_background);
                var qrPos = preview.QrPosition;
                var qrSize = (int)nudQrSize.Value;
                var useQr = chkShowQr.Checked;
                // Only the second style entry turns on QR text; a null combo box yields false.
                var showQrText = cmbQrStyle?.SelectedIndex == 1;
                var qrText = useQr ? txtNoiDung.Text : "";
                // A new Guid per call gives each preview its own file, so repeated previews never
                // overwrite one another.
                string tempPath = Path.Combine(_outputFolder, $"preview_thiep_{Guid.NewGuid()}.jpg");

                await Task.Run(() =>
                {
                    ImageGenerator.GenerateOne(bgCopy,
                        qrText,
                        qrPos, qrSize, layerSnap, tempPath, _privateFonts,
                        showQrText, _fontNameToPath);
                    bgCopy.Dispose();
                });
                // Logging failures are swallowed so that they never stop the folder from opening.
                try { await ApiClient.PostAsync<ApiResponse>("api/thiep/logTaoThiepThuCong", new { }); } catch { /* ignore */ }
                // UseShellExecute hands the folder path to the shell, which opens it in the file
                // browser.
                Process.Start(new ProcessStartInfo { FileName = _outputFolder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi tạo thiệp xem trước:\n{ex.Message}",
                    "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnPreviewThiep.Enabled = true;
                btnPreviewThiep.Text = "XUẤT THIỆP";
            }
        }
        private void btnXuatThiep_Click(object sender, EventArgs e)
        {
            // BeginInvoke queues the tab switch to run after the current click handling finishes.
            BeginInvoke(new Action(() =>
            {
                // The switch is skipped when the tab is not hosted in a TabControl.
                if (this._tabDanhSach.Parent is TabControl tc)
                    tc.SelectedTab = this._tabDanhSach;
            }));
        }

        private void pnlLeft_Paint(object sender, PaintEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
