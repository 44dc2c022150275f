// Stand-in, compiled off Windows only, for the Edge WebView2 Windows Forms control
// (Microsoft.Web.WebView2.WinForms): no browser, it shows the page's address and what the
// client posts to the page as plain text. See CoreWebView2.cs for the page side.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    readonly TextBox text = new TextBox {
      Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill
    };

    public WebView2() { Controls.Add(text); }

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor {
      get { return text.BackColor; }
      set {
        text.BackColor = value;
        text.ForeColor = value.GetBrightness() < 0.5f ? Color.White : Color.Black;
      }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
      return Task.FromResult(0);
    }

    internal void OnUiThread(Action action) {
      if (InvokeRequired) BeginInvoke(action);
      else action();
    }

    internal void Show(string line) { OnUiThread(() => text.AppendText(line + Environment.NewLine)); }
  }
}
