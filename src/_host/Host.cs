/*
 * Hosts a local web page in a WebView2 control as the program's only window, with a splash panel
 * covering it until the first navigation succeeds. Main reads up to three optional arguments (page
 * URL, icon path, data folder) into static fields before the form is built. Startup then runs as a
 * chain: OnLoad maximizes and calls StartWeb, which creates the WebView2 environment off the UI
 * thread and hands it back to InitWV, whose completion event OnWVReady configures the browser and
 * navigates. The ready flag, set on the first successful navigation, hides the splash and stops
 * later status text from overwriting it. Fail can run at any stage and brings the splash back with
 * the error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Whale
{
    /// <summary>
    /// Minimal host: opens the local web terminal inside a Microsoft WebView2 control.
    /// No app menu, no toolbar, no status bar - the trading interface fills the window.
    /// </summary>
    class Host : Form
    {
        WebView2 wv;
        Panel splash;
        Label lbTip;
        /// <summary>
        /// True once a navigation has succeeded and false again after Fail; Say and the watchdog
        /// timer both check it before writing to the splash.
        /// </summary>
        bool ready;
        FormWindowState lastState = FormWindowState.Normal;
        /// <summary>
        /// Filled only in OnClosing, and only while the window is in the normal state.
        /// </summary>
        Rectangle lastBounds = Rectangle.Empty;

        /// <summary>
        /// Default page, replaced by the first command-line argument when that argument is
        /// non-empty.
        /// </summary>
        static string gUrl = "http://127.0.0.1:8899/app.html";
        static string gIcon = "";
        /// <summary>
        /// Empty means StartWeb falls back to a folder under the user's temp path.
        /// </summary>
        static string gData = "";

        static readonly Color BG = Color.FromArgb(13, 17, 23);
        static readonly Color BLUE = Color.FromArgb(46, 155, 255);
        static readonly Color DIM = Color.FromArgb(90, 104, 121);

        [DllImport("shcore.dll")]
        static extern int SetProcessDpiAwareness(int v);

        [STAThread]
        static void Main(string[] args)
        {
            // An empty argument keeps the default, so an empty first argument followed by an icon
            // path still loads the built-in URL.
            if (args.Length > 0 && args[0].Length > 0) gUrl = args[0];
            if (args.Length > 1 && args[1].Length > 0) gIcon = args[1];
            if (args.Length > 2 && args[2].Length > 0) gData = args[2];
            // Must run before any window is created. Any failure here, such as the DLL or entry
            // point being absent, is ignored and the app runs without this setting.
            try { SetProcessDpiAwareness(2); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Host());
        }

        public Host()
        {
            // ===== window frame =====
            SuspendLayout();
            Text = "Whale  ·  订单流交易终端";
            BackColor = BG;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 600);
            Width = 1800; Height = 1040;
            KeyPreview = true;
            DoubleBuffered = true;
            // LoadIco returns null for a missing or empty path, leaving the default form icon; a
            // file that is not a valid icon throws and is ignored here.
            try { Icon = LoadIco(gIcon); } catch { }

            // Splash. Dark solid panel that stays in front until the page has loaded.
            splash = new Panel();
            splash.Dock = DockStyle.Fill;
            splash.BackColor = BG;
            Label lb1 = new Label();
            lb1.Text = "WHALE";
            lb1.ForeColor = BLUE;
            lb1.BackColor = BG;
            lb1.Font = new Font("Microsoft YaHei", 30f, FontStyle.Bold);
            lb1.AutoSize = true;
            lb1.Location = new Point(10, 10);
            splash.Controls.Add(lb1);
            lbTip = new Label();
            lbTip.Text = "正在启动...";
            lbTip.ForeColor = DIM;
            lbTip.BackColor = BG;
            lbTip.Font = new Font("Microsoft YaHei", 10f);
            lbTip.AutoSize = true;
            lbTip.Location = new Point(14, 70);
            splash.Controls.Add(lbTip);
            splash.Resize += delegate
            {
                // Centers the title and puts the tip 12 pixels below it; with a 1800-wide panel
                // and a 200-wide title, Left is (1800-200)/2 = 800.
                lb1.Left = (splash.Width - lb1.Width) / 2;
                lb1.Top = (splash.Height - lb1.Height) / 2 - 30;
                lbTip.Left = (splash.Width - lbTip.Width) / 2;
                lbTip.Top = lb1.Bottom + 12;
            };
            Controls.Add(splash);
            wv = new WebView2();
            wv.Dock = DockStyle.Fill;
            wv.BackColor = BG;
            wv.Visible = false;
            Controls.Add(wv);
            // The web view is brought forward and then the splash is placed above it, so the
            // splash covers the hidden browser until NavigationCompleted hides it.
            wv.BringToFront();
            splash.BringToFront();
            ResumeLayout(false);
            Load += new EventHandler(OnLoad);
            FormClosing += new FormClosingEventHandler(OnClosing);
            KeyDown += new KeyEventHandler(OnKey);
        }

        static Icon LoadIco(string p)
        {
            return (p != null && p.Length > 0 && File.Exists(p)) ? new Icon(p) : null;
        }

        void OnLoad(object s, EventArgs e)
        {
            WindowState = FormWindowState.Maximized;
            StartWeb();
            // watchdog: if the page still isn't up after a while, say so clearly
            Timer t = new Timer();
            t.Interval = 15000;
            // Fires once after 15 seconds and stops itself; the text changes only if no navigation
            // has succeeded by then.
            t.Tick += delegate { t.Stop(); if (!ready) lbTip.Text = "还在加载... 服务器可能没起来"; };
            t.Start();
        }

        void Say(string s)
        {
            // Writes nothing once the page is ready, so late status messages cannot reappear over
            // a loaded page.
            if (lbTip != null && !ready)
                try { lbTip.Text = s; } catch { }
        }

        void StartWeb()
        {
            string folder = gData;
            if (folder == null || folder.Length == 0)
                folder = Path.Combine(Path.GetTempPath(), "WhaleWebView");
            try { Directory.CreateDirectory(folder); } catch { }
            // The WebView2 user data goes in a subfolder of the chosen folder; only the parent is
            // created here.
            folder = Path.Combine(folder, "_webview2");
            Say("正在准备内核...");
            // The continuation may run on a pool thread, so both outcomes go back to the UI thread
            // through BeginInvoke before touching controls.
            CoreWebView2Environment.CreateAsync(null, folder, null).ContinueWith(delegate(Task<CoreWebView2Environment> t)
            {
                if (t.IsFaulted)
                {
                    string msg = t.Exception == null ? "未知错误" : t.Exception.GetBaseException().Message;
                    this.BeginInvoke((Action)delegate { Fail(msg); });
                    return;
                }
                CoreWebView2Environment env = t.Result;
                this.BeginInvoke((Action)delegate { InitWV(env); });
            });
        }

        void InitWV(CoreWebView2Environment env)
        {
            Say("正在初始化...");
            wv.CoreWebView2InitializationCompleted += new EventHandler<CoreWebView2InitializationCompletedEventArgs>(OnWVReady);
            // The call is not awaited, so this catch sees only synchronous errors; later failures
            // arrive in OnWVReady with IsSuccess false.
            try { wv.EnsureCoreWebView2Async(env); } catch (Exception ex) { Fail(ex.Message); }
        }

        void OnWVReady(object s, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                Fail(e.InitializationException == null ? "初始化失败" : e.InitializationException.Message);
                return;
            }
            CoreWebView2 core = wv.CoreWebView2;
            // behave like a dedicated trading app, not a browser tab
            try
            {
                CoreWebView2Settings st = core.Settings;
                // Each setting is best effort: if the settings object throws, navigation and the
                // event handlers below still go ahead.
                st.AreDefaultContextMenusEnabled = false;
                st.IsStatusBarEnabled = false;
                st.AreDevToolsEnabled = false;
                st.IsZoomControlEnabled = false;
                st.AreBrowserAcceleratorKeysEnabled = false;
                st.IsPasswordAutosaveEnabled = false;
                st.IsGeneralAutofillEnabled = false;
                st.IsSwipeNavigationEnabled = false;
            }
            catch { }
            // open external links in the default browser; never as extra app windows
            core.NewWindowRequested += delegate(object s2, CoreWebView2NewWindowRequestedEventArgs a2)
            {
                // Marking the request handled stops WebView2 from opening its own window; only
                // absolute http or https links reach the default browser, other URIs are dropped.
                a2.Handled = true;
                try { OpenExternal(a2.Uri); } catch { }
            };
            core.DownloadStarting += delegate(object s2, CoreWebView2DownloadStartingEventArgs a2)
            {
                a2.Handled = true;
                // Downloads are cancelled inside the app and their URI is passed to the same
                // http/https filter.
                a2.Cancel = true;
                try { OpenExternal(a2.DownloadOperation.Uri); } catch { }
            };
            core.NavigationCompleted += delegate(object s2, CoreWebView2NavigationCompletedEventArgs a2)
            {
                if (a2.IsSuccess)
                {
                    // The first successful navigation swaps the splash for the browser; a failed
                    // one only updates the tip, and only while the page is not yet ready.
                    ready = true;
                    if (splash != null) splash.Visible = false;
                    wv.Visible = true;
                    wv.Focus();
                }
                else Say("页面加载失败 (" + a2.WebErrorStatus + ")");
            };
            core.ProcessFailed += delegate(object s2, CoreWebView2ProcessFailedEventArgs a2)
            {
                // Any browser process failure triggers a reload of the current page, with errors
                // from the reload ignored.
                try { core.Reload(); } catch { }
            };
            Say("正在连接服务器...");
            try { core.Navigate(gUrl); }
            catch (Exception ex) { Fail(ex.Message); }
        }

        static void OpenExternal(string uri)
        {
            Uri u;
            if (uri != null && Uri.TryCreate(uri, UriKind.Absolute, out u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                Process.Start(u.AbsoluteUri);
        }

        void Fail(string msg)
        {
            // Clearing ready first lets Say write the error even if a page had loaded before.
            ready = false;
            if (splash != null) { splash.Visible = true; splash.BringToFront(); }
            Say("启动失败\r\n\r\n" + msg + "\r\n\r\n请确认:\r\n  1. 程序是最新版本\r\n  2. 系统已安装 Edge / WebView2 运行时");
        }

        void OnKey(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11)
            { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; e.Handled = true; }
            else if (e.KeyCode == Keys.F5 || (e.Control && e.KeyCode == Keys.R))
            { try { wv.CoreWebView2.Reload(); } catch { } e.Handled = true; }
            else if (e.Control && e.Shift && e.KeyCode == Keys.I)
            { try { wv.CoreWebView2.OpenDevToolsWindow(); } catch { } e.Handled = true; }
        }

        void OnClosing(object s, FormClosingEventArgs e)
        {
            // Bounds are kept only in the normal state, so the maximized screen-sized rectangle
            // never replaces the last normal size.
            try { lastState = WindowState; if (WindowState == FormWindowState.Normal) lastBounds = this.Bounds; } catch { }
        }
    }
}
