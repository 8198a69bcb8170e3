/*
 * Tests the Whale.Host window end to end against a fixed HTML page served on a free loopback port
 * by an HttpListener. Start sets Host's hidden static gUrl and gData fields through reflection
 * before it creates the form, so Host reads them when it is constructed. The helpers read private
 * fields such as wv, lbTip and splash, and raise key and link events through protected methods.
 * Until keeps the message loop running while it polls, so posted callbacks can run. The listener
 * writes each requested path into hits, so loads and reloads are counted as fetches of /app.html.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Whale.Tests
{
    // Drives the real Host window as Main sets it up, against pages served on loopback.
    public class HostTests : IDisposable
    {
        /// <summary>
        /// Three links, one each for a new window, a download and a plain navigation; Click finds
        /// them by their texts n, d and p.
        /// </summary>
        const string Page = "<p>hello whale</p><a href=\"new.html\" target=\"_blank\">n</a><a href=\"f.zip\" download>d</a><a href=\"app.html\">p</a>";
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        List<string> hits = new List<string>();
        Form f;

        /// <summary>
        /// Also closes any extra forms a test opened, such as the source window from Ctrl+Shift+I.
        /// </summary>
        public void Dispose() { foreach (Form o in Application.OpenForms.Cast<Form>().ToList()) o.Close(); }

        static TcpListener Port()
        {
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            return t;
        }

        static string At(TcpListener t) { return "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/"; }

        /// <summary>
        /// Binding to port 0 makes the OS pick a free port; stopping the listener right away leaves
        /// a URL on which connections are refused.
        /// </summary>
        static string Closed()
        {
            TcpListener t = Port();
            string u = At(t);
            t.Stop();
            return u;
        }

        string Serve()
        {
            // Closed is used here only to pick a free port for the HttpListener prefix.
            string u = Closed();
            HttpListener l = new HttpListener();
            l.Prefixes.Add(u);
            l.Start();
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Every path gets the same Page, so a link that resolves to app.html loads the
                // same content again.
                while (true)
                {
                    HttpListenerContext c = l.GetContext();
                    lock (hits) hits.Add(c.Request.Url.AbsolutePath);
                    byte[] b = Encoding.UTF8.GetBytes(Page);
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            });
            return u + "app.html";
        }

        void Start(string url, string data)
        {
            Type t = typeof(WebView2).Assembly.GetType("Whale.Host");
            t.GetField("gUrl", Hidden).SetValue(null, url);
            t.GetField("gData", Hidden).SetValue(null, data);
            f = (Form)Activator.CreateInstance(t);
            f.Show();
        }

        object Field(string name) { return f.GetType().GetField(name, Hidden).GetValue(f); }
        WebView2 View { get { return (WebView2)Field("wv"); } }
        string Tip { get { return ((Label)Field("lbTip")).Text; } }
        int Hits { get { lock (hits) return hits.Count(delegate(string h) { return h == "/app.html"; }); } }

        /// <summary>
        /// DoEvents lets BeginInvoke callbacks run on this test thread while it waits; ok is
        /// checked once more after the deadline, so a late success still passes.
        /// </summary>
        static bool Until(Func<bool> ok, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!ok() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            return ok();
        }

        void Loaded(string data)
        {
            Start(Serve(), data);
            Assert.True(Until(delegate { return View.Visible; }, 10000));
        }

        /// <summary>
        /// OnKeyDown is protected, so it is called through reflection to simulate the key press on
        /// the form.
        /// </summary>
        void Key(Keys k) { typeof(Control).GetMethod("OnKeyDown", Hidden).Invoke(f, new object[] { new KeyEventArgs(k) }); }

        void Click(string text)
        {
            LinkLabel ll = View.Controls.OfType<LinkLabel>().First(delegate(LinkLabel l) { return l.Text == text; });
            typeof(LinkLabel).GetMethod("OnLinkClicked", Hidden).Invoke(ll, new object[] { new LinkLabelLinkClickedEventArgs(ll.Links[0]) });
        }

        [Fact]
        public void LoadsThePageOverTheSplash()
        {
            string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Loaded(data);
            // The page is loaded, so the splash panel has been hidden; the first control in the
            // view is the stub's text label.
            Assert.False(((Panel)Field("splash")).Visible);
            Assert.Contains("hello whale", View.Controls[0].Text);
            Assert.True(Directory.Exists(Path.Combine(data, "_webview2")));
        }

        [Fact]
        public void ClosedPortSaysThePageFailed()
        {
            Start(Closed(), "");
            Assert.True(Until(delegate { return Tip == "页面加载失败 (CannotConnect)"; }, 10000));
            Assert.True(((Panel)Field("splash")).Visible);
        }

        [Fact]
        public void DataFolderUnderAFileFailsTheEngine()
        {
            // GetTempFileName creates a file, so creating a folder beneath it throws, and the
            // engine's initialization fails.
            Start(Closed(), Path.Combine(Path.GetTempFileName(), "data"));
            Assert.True(Until(delegate { return Tip.StartsWith("启动失败"); }, 10000));
        }

        [Fact]
        public void WatchdogSpeaksWhenTheServerNeverAnswers()
        {
            // The TCP listener accepts connections but never answers, so the fetch hangs until
            // Host's watchdog changes the tip.
            TcpListener mute = Port();
            Start(At(mute), "");
            Assert.True(Until(delegate { return Tip == "还在加载... 服务器可能没起来"; }, 20000));
            mute.Stop();
        }

        [Fact]
        public void F5AndCtrlRFetchThePageAgain()
        {
            Loaded("");
            Key(Keys.F5);
            // The first load counts as one hit, so each reload adds one more.
            Assert.True(Until(delegate { return Hits == 2; }, 10000));
            Key(Keys.Control | Keys.R);
            Assert.True(Until(delegate { return Hits == 3; }, 10000));
        }

        [Fact]
        public void NewWindowAndDownloadLinksGoOutsidePlainLinksNavigate()
        {
            Loaded("");
            bool nw = false, dl = false;
            // Host subscribed earlier, so these handlers run after its handlers and see the
            // Handled and Cancel values that Host set.
            View.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs a) { nw = a.Handled && a.Uri.EndsWith("/new.html"); };
            View.CoreWebView2.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs a) { dl = a.Handled && a.Cancel && a.DownloadOperation.Uri.EndsWith("/f.zip"); };
            Click("n");
            Click("d");
            Assert.True(nw && dl);
            // The 500 ms pause gives any stray request time to arrive; only the first load may
            // appear, so neither link was fetched through the page.
            Until(delegate { return false; }, 500);
            Assert.Equal(new string[] { "/app.html" }, hits);
            Click("p");
            Assert.True(Until(delegate { return Hits == 2; }, 10000));
        }

        [Fact]
        public void CtrlShiftIOpensThePageSource()
        {
            Loaded("");
            Key(Keys.Control | Keys.Shift | Keys.I);
            // The only other open form is the source window; its TextBox holds the raw HTML of the
            // last page fetched.
            Assert.Equal(Page, Application.OpenForms.Cast<Form>().First(delegate(Form o) { return o != f; }).Controls[0].Text);
        }
    }
}
