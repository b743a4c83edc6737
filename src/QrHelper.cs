/*
 * Renders text as a square QR code bitmap with ZXing, using size as the width and height plus the
 * given margin.
 */
using ZXing;
using ZXing.Common;

namespace ThiepGenerator
{
    public static class QrHelper
    {
        public static Bitmap GenerateQR(string text, int size, int margin)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new EncodingOptions { Width = size, Height = size, Margin = margin }
            };
            return writer.Write(text);
        }
    }
}
