// Stand-in for Microsoft.Web.WebView2.WinForms: a plain control that paints the address it shows,
// and that it could not be reached when it could not. No user32 calls, so it runs under Mono.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2() { SetStyle(ControlStyles.ResizeRedraw, true); BackColor = Color.White; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); }
            set { CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (IsDisposed) throw new ObjectDisposedException("WebView2");
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(Invalidate);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            var text = CoreWebView2.Source + (CoreWebView2.Unreached != null ? "\n\nThis address could not be reached." : "");
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
