// Stand-in for the WebView2 Windows Forms control (Microsoft.Web.WebView2.WinForms), which exists only
// on Windows. It is an empty control that hosts the stand-in CoreWebView2 of Core.cs; it draws nothing.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Uri? Source => CoreWebView2 is null ? null : new Uri(CoreWebView2.Source);

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync());
        }

        public void Reload() => CoreWebView2?.Reload();

        public Task<string> ExecuteScriptAsync(string script) => CoreWebView2?.ExecuteScriptAsync(script) ?? Task.FromResult("null");
    }
}
