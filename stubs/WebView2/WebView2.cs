// Stand-in for the WebView2 Windows Forms control: no WebView2 runtime (a browser) exists on this
// machine, so this label shows the address the stand-in page is at instead of rendering it.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Label
{
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(environment, address => Text = address);
        return Task.CompletedTask;
    }
}
