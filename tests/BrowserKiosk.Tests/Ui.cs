using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share one UI thread, and the ini and log beside the program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrowserKiosk.Tests
{
    /// <summary>
    /// Runs forms the way Program does and serves a page on 127.0.0.1.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// One UI thread serves every test, as in the program: under Mono, work posted back to the
        /// UI thread goes to the first thread that ran a form.
        /// </summary>
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                {
                    action();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return work;
        }

        /// <summary>
        /// Creates the form and runs it with Application.Run on the UI thread, calling step every
        /// 50 ms on that thread until it returns true; then every open form is closed. Returns
        /// false when 10 seconds pass first.
        /// </summary>
        internal static bool RunUntil<T>(Func<T> create, Func<T, bool> step) where T : Form
        {
            bool done = false;
            Exception error = null;
            using (ManualResetEventSlim ended = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try
                    {
                        using (T form = create())
                        {
                            DateTime deadline = DateTime.Now.AddSeconds(10);
                            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                            timer.Interval = 50;
                            timer.Tick += delegate
                            {
                                if (done || DateTime.Now > deadline || (done = step(form)))
                                {
                                    timer.Stop();
                                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                                    {
                                        open.Close();
                                    }
                                }
                            };
                            timer.Start();
                            Application.Run(form);
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    ended.Set();
                });
                if (!ended.Wait(60000))
                {
                    throw new TimeoutException("The UI thread did not end.");
                }
            }
            if (error != null)
            {
                throw new Exception("UI thread failed", error);
            }
            return done;
        }

        internal static TControl Find<TControl>(Control parent, string text) where TControl : Control
        {
            foreach (Control child in parent.Controls)
            {
                TControl found = child as TControl;
                if (found != null && (text == null || found.Text == text))
                {
                    return found;
                }
                found = Find<TControl>(child, text);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Hands Esc to the form as the keyboard does when the window has focus.
        /// </summary>
        internal static void PressEsc(Form form)
        {
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(form, new object[] { new KeyEventArgs(Keys.Escape) });
        }

        /// <summary>
        /// A loopback port that nothing listens on any more.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Serves a page titled title at the returned address until the listener is closed.
        /// </summary>
        internal static HttpListener Serve(string title, out string url)
        {
            url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            byte[] page = Encoding.UTF8.GetBytes("<html><head><title>" + title + "</title></head></html>");
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        context.Response.OutputStream.Write(page, 0, page.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
