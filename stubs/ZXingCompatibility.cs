// Stand-in for the ZXing.Net.Bindings.Windows.Compatibility package, which no registry here serves.
// On net48 ZXing.Net itself reads System.Drawing.Bitmap, so this class only hands on to it.
namespace ZXing.Windows.Compatibility
{
    public class BarcodeReader : ZXing.BarcodeReader
    {
    }
}
