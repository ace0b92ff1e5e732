// Stand-in for the WebView2 runtime and its Windows Forms control, compiled in place of the
// Microsoft.Web.WebView2 package away from Windows (see UseWebView2Stub in src/BrowserKiosk.csproj).
// It holds only the members that src/Forms.cs uses. Navigate fetches the page for real and the
// control paints its <title> (else its address); it runs no script and renders no HTML.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        Timeout,
        ErrorHttpInvalidServerResponse,
        CannotConnect,
        HostNameNotResolved,
    }

    /// <summary>
    /// Empty: the stand-in runs no browser process that could fail.
    /// </summary>
    public enum CoreWebView2ProcessFailedKind
    {
    }

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// This returns a fixed description instead of the installed runtime's version. It never
        /// throws, whereas WebView2 throws when no runtime is installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString()
        {
            return "替身 stubs/WebView2.cs（非 WebView2 运行时，只显示页面标题）";
        }
    }

    public sealed class CoreWebView2Settings
    {
        /// <summary>
        /// These flags are only stored and change nothing here, whereas in WebView2 they turn dev
        /// tools, the status bar and the default context menus on or off.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 _control;

        internal CoreWebView2(WinForms.WebView2 control)
        {
            _control = control;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

#pragma warning disable 67 // Never raised: see CoreWebView2ProcessFailedKind.
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Fetches the address off the UI thread, then shows the page and raises
        /// NavigationCompleted back on the UI thread.
        /// </summary>
        public async void Navigate(string uri)
        {
            CoreWebView2NavigationCompletedEventArgs args = new CoreWebView2NavigationCompletedEventArgs();
            string title = null;
            try
            {
                title = await Task.Run(() => FetchTitle(uri));
                args.IsSuccess = true;
            }
            catch (WebException ex)
            {
                args.WebErrorStatus = ToErrorStatus(ex.Status);
            }
            catch (Exception)
            {
                args.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown;
            }
            if (_control.IsDisposed)
            {
                return;
            }
            _control.ShowPage(string.IsNullOrEmpty(title) ? uri : title);
            NavigationCompleted?.Invoke(this, args);
        }

        /// <summary>
        /// Throws a WebException when the server cannot be reached or answers with an HTTP error.
        /// </summary>
        private static string FetchTitle(string uri)
        {
            using (WebResponse response = WebRequest.Create(uri).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                Match match = Regex.Match(reader.ReadToEnd(), "<title[^>]*>(.*?)</title>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : null;
            }
        }

        private static CoreWebView2WebErrorStatus ToErrorStatus(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.ConnectFailure:
                    return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.NameResolutionFailure:
                    return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.Timeout:
                    return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ProtocolError:
                case WebExceptionStatus.ServerProtocolViolation:
                    return CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                default:
                    return CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private static readonly Font PageFont = new Font(FontFamily.GenericSansSerif, 20F);
        private string _page = string.Empty;

        public WebView2()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public Core.CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored. CoreWebView2 is set before the method returns an
        /// already completed task, with none of WebView2's asynchronous start-up.
        /// </summary>
        public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment environment)
        {
            CoreWebView2 = new Core.CoreWebView2(this);
            return Task.FromResult(true);
        }

        internal void ShowPage(string text)
        {
            _page = text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, _page, PageFont, ClientRectangle,
                DefaultBackgroundColor.GetBrightness() < 0.5F ? Color.White : Color.Black,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak
                | TextFormatFlags.NoPrefix);
        }
    }
}
