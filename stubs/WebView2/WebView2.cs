// Stand-in for the Microsoft WebView2 runtime (Edge), which exists only on Windows.
// Only what Host.cs uses: it fetches the page over HTTP and shows its text and links; it renders nothing.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// browserFolder and options are ignored and no runtime is looked for; this stub only
        /// creates the user data folder, and if that fails the task faults.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder, object options)
        {
            return Task.Run(delegate { Directory.CreateDirectory(userDataFolder); return new CoreWebView2Environment(); });
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These flags change nothing in this stub and start false, while in WebView2 most of them
        /// start true and take effect.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, HostNameNotResolved, Timeout }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess = true;
        public Exception InitializationException;
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus;
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled;
        public string Uri;
    }
    public class CoreWebView2DownloadOperation { public string Uri; }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Handled, Cancel;
        public CoreWebView2DownloadOperation DownloadOperation;
    }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        Control view;
        string uri, html = "";
        public CoreWebView2Settings Settings = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        // no renderer process here, so nothing raises it
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public CoreWebView2(Control v) { view = v; }

        public void Reload() { Navigate(uri); }

        public void Navigate(string u)
        {
            Uri target = new Uri(u);
            uri = target.AbsoluteUri;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string page = null;
                Exception err = null;
                try { using (WebClient c = new WebClient()) { c.Encoding = Encoding.UTF8; page = c.DownloadString(target); } }
                catch (Exception ex) { err = ex; }
                try { view.BeginInvoke((Action)delegate { Show(target, page, err); }); } catch { }
            });
        }

        void Show(Uri target, string page, Exception err)
        {
            CoreWebView2NavigationCompletedEventArgs a = new CoreWebView2NavigationCompletedEventArgs();
            a.IsSuccess = err == null;
            WebExceptionStatus st = err is WebException ? ((WebException)err).Status : WebExceptionStatus.UnknownError;
            a.WebErrorStatus = st == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                : st == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                : st == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.Unknown;
            if (a.IsSuccess)
            {
                html = page;
                view.Controls.Clear();
                Label lb = new Label();
                lb.AutoSize = true;
                lb.Text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(page, "<[^>]*>", ""), @"\n\s*\n", "\n")).Trim();
                view.Controls.Add(lb);
                foreach (Match m in Regex.Matches(page, @"<a\b([^>]*)>([\s\S]*?)</a>", RegexOptions.IgnoreCase))
                {
                    string at = m.Groups[1].Value;
                    Uri to = new Uri(target, WebUtility.HtmlDecode(Regex.Match(at, "href\\s*=\\s*[\"']?([^\"'\\s>]*)").Groups[1].Value));
                    bool blank = Regex.IsMatch(at, "target\\s*=\\s*[\"']?_blank", RegexOptions.IgnoreCase);
                    bool down = Regex.IsMatch(at, @"\bdownload\b", RegexOptions.IgnoreCase);
                    LinkLabel ll = new LinkLabel();
                    ll.AutoSize = true;
                    ll.LinkColor = Color.DeepSkyBlue;
                    ll.Text = WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]*>", "")).Trim();
                    ll.LinkClicked += delegate
                    {
                        // If no handler sets Handled, nothing happens here, unlike WebView2, which
                        // then opens the page in a popup window.
                        if (blank)
                        {
                            CoreWebView2NewWindowRequestedEventArgs a2 = new CoreWebView2NewWindowRequestedEventArgs();
                            a2.Uri = to.AbsoluteUri;
                            if (NewWindowRequested != null) NewWindowRequested(this, a2);
                        }
                        else if (down)
                        {
                            CoreWebView2DownloadStartingEventArgs a2 = new CoreWebView2DownloadStartingEventArgs();
                            a2.DownloadOperation = new CoreWebView2DownloadOperation();
                            a2.DownloadOperation.Uri = to.AbsoluteUri;
                            if (DownloadStarting != null) DownloadStarting(this, a2);
                            // Handled only hides the download; it goes on into Downloads unless Cancel is set
                            if (!a2.Cancel) ThreadPool.QueueUserWorkItem(delegate
                            {
                                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                                try { Directory.CreateDirectory(d); using (WebClient c = new WebClient()) c.DownloadFile(to, Path.Combine(d, Path.GetFileName(to.LocalPath))); } catch { }
                            });
                        }
                        else Navigate(to.AbsoluteUri);
                    };
                    view.Controls.Add(ll);
                }
            }
            if (NavigationCompleted != null) NavigationCompleted(this, a);
        }

        /// <summary>
        /// Shows the last fetched HTML as plain text, whatever the settings, in place of the
        /// WebView2 developer tools.
        /// </summary>
        public void OpenDevToolsWindow()
        {
            Form f = new Form();
            f.Text = "DevTools - " + uri;
            f.Size = new Size(800, 600);
            TextBox tb = new TextBox();
            tb.Multiline = true;
            tb.ReadOnly = true;
            tb.ScrollBars = ScrollBars.Both;
            tb.Dock = DockStyle.Fill;
            tb.Text = html;
            f.Controls.Add(tb);
            f.Show();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : FlowLayoutPanel
    {
        public CoreWebView2 CoreWebView2;
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public WebView2()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
            ForeColor = Color.Gainsboro;
        }

        /// <summary>
        /// env is ignored and initialization here always reports success, whereas WebView2 can
        /// report a failure through IsSuccess.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment env)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            BeginInvoke((Action)delegate
            {
                CoreWebView2 = new CoreWebView2(this);
                if (CoreWebView2InitializationCompleted != null)
                    CoreWebView2InitializationCompleted(this, new CoreWebView2InitializationCompletedEventArgs());
                done.SetResult(true);
            });
            return done.Task;
        }
    }
}
