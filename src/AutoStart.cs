/*
 * Manages a login entry in the current user's Startup folder that relaunches the executable with
 * --autostart. Enable first clears both possible entry forms. It then tries to create a .lnk
 * through the WScript.Shell COM object using late-bound reflection, and writes a .cmd script only
 * when that attempt returns false. IsEnabled and Describe only check which of the two files
 * exists, with the shortcut checked first. Disable deletes both files and ignores errors.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace BrowserKiosk
{
    /// <summary>
    /// 开机自启管理。
    ///
    /// 往「启动」文件夹放一个快捷方式，
    /// 快捷方式的创建通过 WScript.Shell（不依赖注册表写入），
    /// 失败时再退回一个极小的 .cmd 脚本。
    /// </summary>
    internal static class AutoStart
    {
        private const string ShortcutName = "浏览器全屏展示.lnk";
        private const string ScriptName = "浏览器全屏展示.cmd";

        private static string StartupFolder
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Startup); }
        }

        private static string ShortcutPath
        {
            get { return Path.Combine(StartupFolder, ShortcutName); }
        }

        private static string ScriptPath
        {
            get { return Path.Combine(StartupFolder, ScriptName); }
        }

        internal static string BuildCommand()
        {
            // The executable path is quoted so that a path with spaces stays one argument.
            return "\"" + Application.ExecutablePath + "\" --autostart";
        }

        internal static bool IsEnabled()
        {
            // Either file counts as enabled, whichever path Enable took.
            return File.Exists(ShortcutPath) || File.Exists(ScriptPath);
        }

        internal static string Describe()
        {
            if (File.Exists(ShortcutPath))
            {
                return "快捷方式（启动文件夹）";
            }
            if (File.Exists(ScriptPath))
            {
                return "脚本（启动文件夹）";
            }
            return "未启用";
        }

        internal static void SetEnabled(bool enabled)
        {
            if (enabled)
            {
                Enable();
            }
            else
            {
                Disable();
            }
        }

        private static void Enable()
        {
            string folder = StartupFolder;
            if (string.IsNullOrEmpty(folder))
            {
                throw new InvalidOperationException("找不到系统的「启动」文件夹。");
            }
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(folder);

            // 先把两种形式的旧启动项统一清掉，再建一个新的
            TryDelete(ShortcutPath);
            TryDelete(ScriptPath);

            // Only a false result leads to the script fallback. CreateScript can throw, and
            // SetEnabled passes the exception to its caller.
            if (TryCreateShortcut())
            {
                return;
            }
            CreateScript();
        }

        private static bool TryCreateShortcut()
        {
            object shell = null;
            object shortcut = null;
            try
            {
                // Returns null when the ProgID is not registered, which sends Enable to the script
                // fallback.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    return false;
                }
                shell = Activator.CreateInstance(shellType);
                if (shell == null)
                {
                    return false;
                }

                // Members are invoked by name, so no interop assembly is needed, and any COM error
                // lands in the catch as false. CreateShortcut only prepares the object; the file
                // is written by Save below.
                shortcut = shell.GetType().InvokeMember(
                    "CreateShortcut", BindingFlags.InvokeMethod, null, shell,
                    new object[] { ShortcutPath });
                if (shortcut == null)
                {
                    return false;
                }

                Type shortcutType = shortcut.GetType();
                shortcutType.InvokeMember(
                    "TargetPath", BindingFlags.SetProperty, null, shortcut,
                    new object[] { Application.ExecutablePath });
                // 带 --autostart 参数启动：登录后不弹出设置界面，直接全屏打开
                shortcutType.InvokeMember(
                    "Arguments", BindingFlags.SetProperty, null, shortcut,
                    new object[] { "--autostart" });
                shortcutType.InvokeMember(
                    "WorkingDirectory", BindingFlags.SetProperty, null, shortcut,
                    new object[] { Program.AppDirectory });
                // ",0" selects the first icon resource in the executable.
                shortcutType.InvokeMember(
                    "IconLocation", BindingFlags.SetProperty, null, shortcut,
                    new object[] { Application.ExecutablePath + ",0" });
                shortcutType.InvokeMember(
                    "Description", BindingFlags.SetProperty, null, shortcut,
                    new object[] { "浏览器全屏展示 - 登录后自动全屏打开保存的链接" });
                shortcutType.InvokeMember(
                    "Save", BindingFlags.InvokeMethod, null, shortcut, null);

                // Success is judged by the file existing on disk, not only by Save returning.
                return File.Exists(ShortcutPath);
            }
            catch
            {
                return false;
            }
            finally
            {
                try
                {
                    // Runs on every exit path, including early returns and exceptions. Release
                    // errors are ignored so they cannot replace the result.
                    if (shortcut != null && System.Runtime.InteropServices.Marshal.IsComObject(shortcut))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(shortcut);
                    }
                    if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
                    }
                }
                catch
                {
                }
            }
        }

        private static void CreateScript()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("rem 浏览器全屏展示 - 开机自启脚本（由程序自动生成）");
            // The empty quoted first argument is the window title for start, so the quoted
            // executable path is not taken as the title.
            sb.AppendLine("start \"\" \"" + Application.ExecutablePath + "\" --autostart");
            File.WriteAllText(ScriptPath, sb.ToString(), Encoding.Default);
            // Turns a write that left no file into an exception the caller can report.
            if (!File.Exists(ScriptPath))
            {
                throw new InvalidOperationException("无法在「启动」文件夹创建启动项：" + StartupFolder);
            }
        }

        private static void Disable()
        {
            TryDelete(ShortcutPath);
            TryDelete(ScriptPath);
        }

        /// <summary>
        /// All errors, including access denied, are swallowed. Disable therefore never reports a
        /// failed removal, and IsEnabled can still be true afterwards.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
