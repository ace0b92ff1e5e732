/*
 * Entry point that parses flags, loads settings, and picks one of three runs: change the startup
 * entry and exit, open the full-screen display directly, or open the settings window. Flags are
 * trimmed and matched without regard to case, and unknown ones are ignored. The enable and disable
 * flags take precedence over the launch flags. LogLine appends timestamped lines to a log beside
 * the executable under a lock, starting a new file once the old one passes 256 KB.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace BrowserKiosk
{
    /// <summary>
    /// 入口。
    ///
    /// 命令行参数：
    ///   （无参数）                  打开设置界面
    ///   --launch                    直接进入全屏展示
    ///   --autostart                 直接进入全屏展示（开机自启专用入口）
    ///   --enable-autostart          仅启用开机自启并退出
    ///   --disable-autostart         仅关闭开机自启并退出
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Static initializers run in textual order, so AppDirectory is set before LogPath uses it.
        /// </summary>
        internal static readonly string AppDirectory = ResolveAppDirectory();
        internal static readonly string LogPath = Path.Combine(AppDirectory, "BrowserKiosk.log");
        private static readonly object LogLock = new object();

        [STAThread]
        private static void Main(string[] args)
        {
            bool argAutoStart = false;
            bool argLaunch = false;
            bool argEnable = false;
            bool argDisable = false;

            // Flags can be combined. If both enable and disable are given, enabling wins, because
            // SetEnabled receives argEnable.
            foreach (string raw in args)
            {
                string arg = (raw ?? string.Empty).Trim().ToLowerInvariant();
                switch (arg)
                {
                    case "--autostart":
                        argAutoStart = true;
                        break;
                    case "--launch":
                        argLaunch = true;
                        break;
                    case "--enable-autostart":
                        argEnable = true;
                        break;
                    case "--disable-autostart":
                        argDisable = true;
                        break;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            AppSettings settings;
            try
            {
                // Load returns defaults on a missing or unreadable file. This catch handles
                // anything else it throws, and the program then exits.
                settings = AppSettings.Load();
            }
            catch (Exception ex)
            {
                LogLine("读取配置失败：" + ex.Message);
                MessageBox.Show("读取配置失败：" + ex.Message, "BrowserKiosk", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                if (argEnable || argDisable)
                {
                    // No window or message loop is started in this mode; the outcome goes only to
                    // the log.
                    AutoStart.SetEnabled(argEnable);
                    LogLine("开机自启：" + (argEnable ? "已启用（" + AutoStart.Describe() + "）" : "已关闭"));
                    return;
                }

                if (argAutoStart || argLaunch)
                {
                    // --autostart and --launch behave the same; the difference shows only in this
                    // log line.
                    LogLine("[start] 直接全屏打开：" + settings.Url + "（autoStart=" + argAutoStart + "）");
                    using (KioskForm kiosk = new KioskForm(settings))
                    {
                        // The display is the main form here, so closing it ends the program.
                        Application.Run(kiosk);
                    }
                    return;
                }

                LogLine("[start] 打开设置界面");
                using (MainForm main = new MainForm(settings))
                {
                    Application.Run(main);
                }
            }
            catch (Exception ex)
            {
                LogLine("未处理的异常：" + ex);
                MessageBox.Show("程序发生错误：" + Environment.NewLine + ex.Message,
                    "BrowserKiosk", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        internal static void LogLine(string message)
        {
            try
            {
                lock (LogLock)
                {
                    FileInfo info = new FileInfo(LogPath);
                    // 256 * 1024 = 262144 bytes. Past that the file is deleted, and this line
                    // starts a fresh log with no older history kept.
                    if (info.Exists && info.Length > 256 * 1024)
                    {
                        info.Delete();
                    }
                    // The lock keeps the size check, delete and append together for concurrent
                    // callers in this process.
                    File.AppendAllText(LogPath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine,
                        new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }

        private static string ResolveAppDirectory()
        {
            string path = null;
            try
            {
                path = Path.GetDirectoryName(Application.ExecutablePath);
            }
            catch
            {
            }
            // Falls back to the app domain base directory when the executable path could not be
            // read or has no directory part.
            if (!string.IsNullOrEmpty(path))
            {
                return path;
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
