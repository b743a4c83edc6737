// Stand-in for Microsoft.Web.WebView2 (the Edge browser control): a browser engine can't run here.
// It holds the members the web tabs call and shows the address it was given as text.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri? _source;

        public Core.CoreWebView2? CoreWebView2 { get; private set; }

        public Uri? Source
        {
            get => _source;
            set { _source = value; Text = "Trang web (không có trình duyệt): " + value; Invalidate(); }
        }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new Core.CoreWebView2();
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
