/*
 * Checks the settings window, the kiosk and the command line end to end: address normalisation
 * through UrlHelper, the save and open buttons of MainForm, the KioskForm status label and Esc
 * handling, and the --disable-autostart switch run in a child process. Each test first writes its
 * own settings with AppSettings.Save, so the windows start from known values. The kiosk tests
 * build KioskForm from settings reloaded from disk, through the Kiosk helper at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BrowserKiosk.Tests
{
    /// <summary>
    /// Jobs 2, 3, 6 and 7: the settings window, the kiosk and the command line.
    /// </summary>
    public class FormTests
    {
        [Fact]
        public void TryNormalizeTrimsAddsTheSchemeAndRefusesEmptyOrNonHttp()
        {
            string url;
            string message;
            Assert.True(UrlHelper.TryNormalize("  www.example.com/a ", out url, out message));
            Assert.Equal("https://www.example.com/a", url);
            Assert.Null(message);
            Assert.True(UrlHelper.TryNormalize("http://127.0.0.1:8080", out url, out message));
            // An address with a scheme keeps it, and a bare host and port gains a trailing slash.
            Assert.Equal("http://127.0.0.1:8080/", url);

            Assert.False(UrlHelper.TryNormalize("   ", out url, out message));
            Assert.NotEmpty(message);
            // Only http and https are accepted: an ftp address fails and leaves url null.
            Assert.False(UrlHelper.TryNormalize("ftp://example.com/", out url, out message));
            Assert.Null(url);
        }

        [Fact]
        public void SaveButtonWritesTheNormalisedAddress()
        {
            // Saving a fresh AppSettings resets the file to defaults, so an address left behind by
            // another test cannot satisfy the final check.
            new AppSettings().Save();
            string shown = null;

            Assert.True(Ui.RunUntil(() => new MainForm(AppSettings.Load()), main =>
            {
                TextBox box = Ui.Find<TextBox>(main, null);
                box.Text = " 127.0.0.1:8080/page ";
                Ui.Find<Button>(main, "保存设置").PerformClick();
                shown = box.Text;
                return true;
            }));

            Assert.Equal("https://127.0.0.1:8080/page", shown);
            Assert.Equal(shown, AppSettings.Load().Url);
        }

        [Fact]
        public void OpenButtonSavesShowsTheKioskAndBringsTheSettingsBack()
        {
            string url;
            using (Ui.Serve("Job three", out url))
            {
                new AppSettings().Save();
                bool clicked = false;
                bool loaded = false;

                // The click is posted, not made inside the step: the kiosk's modal loop must run
                // while no step is running.
                Assert.True(Ui.RunUntil(() => new MainForm(AppSettings.Load()), main =>
                {
                    // While the kiosk is open the callback returns false. So true can only come
                    // once the kiosk has been closed after a load, and the settings window is
                    // visible again.
                    KioskForm kiosk = Application.OpenForms.OfType<KioskForm>().SingleOrDefault();
                    if (kiosk != null)
                    {
                        loaded = !Ui.Find<Label>(kiosk, null).Visible;
                        if (loaded)
                        {
                            kiosk.Close();
                        }
                        return false;
                    }
                    if (!clicked)
                    {
                        // The flag keeps the address from being typed and the button from being
                        // posted a second time.
                        clicked = true;
                        Ui.Find<TextBox>(main, null).Text = url;
                        main.BeginInvoke(new Action(Ui.Find<Button>(main, "立即全屏打开").PerformClick));
                    }
                    return loaded && main.Visible;
                }));

                // Opening the kiosk must also have saved the address typed in the box.
                Assert.Equal(url, AppSettings.Load().Url);
            }
        }

        [Fact]
        public void KioskStripHidesOnLoadAndShowsTheFailureWhereNothingListens()
        {
            string url;
            using (Ui.Serve("Job six", out url))
            {
                Assert.True(Ui.RunUntil(() => Kiosk(url, true), kiosk => !Ui.Find<Label>(kiosk, null).Visible));
            }

            string strip = null;
            url = "http://127.0.0.1:" + Ui.FreePort() + "/";
            // The result of RunUntil is not asserted here. A missing or different message is
            // caught by the StartsWith check on the last captured text.
            Ui.RunUntil(() => Kiosk(url, true), kiosk => (strip = Ui.Find<Label>(kiosk, null).Text).StartsWith("页面加载失败："));
            Assert.StartsWith("页面加载失败：CannotConnect", strip);
        }

        [Fact]
        public void EscClosesTheKioskOnlyWhenExitWithEscIsOn()
        {
            string url = "http://127.0.0.1:" + Ui.FreePort() + "/";
            // The same unreachable address is used for both settings: with true the kiosk must be
            // hidden after Esc, with false it must stay visible.
            foreach (bool exitWithEsc in new[] { true, false })
            {
                bool open = true;
                Ui.RunUntil(() => Kiosk(url, exitWithEsc), kiosk =>
                {
                    Ui.PressEsc(kiosk);
                    open = kiosk.Visible;
                    return true;
                });
                Assert.Equal(!exitWithEsc, open);
            }
        }

        [Fact]
        public void DisableAutostartExitsWithoutAWindowAndLogs()
        {
            string exe = typeof(Program).Assembly.Location;
            string log = Path.Combine(Path.GetDirectoryName(exe), "BrowserKiosk.log");
            // Deleting the log first means the final check only sees lines written by this run.
            File.Delete(log);
            // Under Mono the assembly is started through the mono executable, with the quoted
            // assembly path as its first argument ahead of the switch.
            bool mono = Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : exe,
                (mono ? "\"" + exe + "\" " : "") + "--disable-autostart");
            start.UseShellExecute = false;

            using (Process process = Process.Start(start))
            {
                // The test waits up to 30 seconds. A process still running then is killed so it is
                // not left behind, and the assertion fails.
                bool exited = process.WaitForExit(30000);
                if (!exited)
                {
                    process.Kill();
                }
                Assert.True(exited);
            }
            // The log must hold the line reporting that autostart is off.
            Assert.Contains("开机自启：已关闭", File.ReadAllText(log));
        }

        /// <summary>
        /// Builds the kiosk as Program does, from the saved settings.
        /// </summary>
        private static KioskForm Kiosk(string url, bool exitWithEsc)
        {
            new AppSettings { Url = url, ExitWithEsc = exitWithEsc }.Save();
            return new KioskForm(AppSettings.Load());
        }
    }
}
