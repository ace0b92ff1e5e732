/*
 * Reads and writes the kiosk settings as a key=value text file beside the executable. Load starts
 * from the field defaults, collects trimmed pairs into a case-insensitive map, and overrides only
 * the keys it recognizes. A missing or unreadable file yields the defaults. Save rewrites the
 * whole file from the fields, writing booleans as 1/0, which ReadBool reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrowserKiosk
{
    /// <summary>
    /// 保存在程序所在目录的 BrowserKiosk.ini。
    /// 为了最大化 Windows Server 的兼容性，使用最朴素的 UTF-8 文本文件格式，
    /// 不依赖 BOM，也不依赖任何第三方配置库。
    /// </summary>
    internal sealed class AppSettings
    {
        internal const string FileName = "BrowserKiosk.ini";

        /// <summary>
        /// Defaults used when the file is absent or unreadable, or when a key is missing or
        /// unparseable.
        /// </summary>
        internal string Url = "https://www.example.com/";
        internal bool AutoStart;
        internal bool TopMost = true;
        internal bool ExitWithEsc = true;

        internal static string ConfigPath
        {
            get { return Path.Combine(Program.AppDirectory, FileName); }
        }

        internal static AppSettings Load()
        {
            AppSettings settings = new AppSettings();
            string path = ConfigPath;
            if (!File.Exists(path))
            {
                return settings;
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(path, Encoding.UTF8);
            }
            catch
            {
                return settings;
            }

            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in lines)
            {
                string line = (raw ?? string.Empty).Trim();
                // Comment lines (# or ;) and section headers are skipped, so keys from all
                // sections share one map.
                if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '[')
                {
                    continue;
                }
                int equals = line.IndexOf('=');
                // Rejects lines with no '=' (index -1) and lines with an empty key such as
                // "=value" (index 0).
                if (equals <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                // A repeated key overwrites the earlier one, so the last occurrence wins; "URL"
                // and "url" hit the same entry.
                map[key] = value;
            }

            string url;
            if (map.TryGetValue("Url", out url) && url.Length > 0)
            {
                settings.Url = url;
            }
            settings.AutoStart = ReadBool(map, "AutoStart", settings.AutoStart);
            settings.TopMost = ReadBool(map, "TopMost", settings.TopMost);
            settings.ExitWithEsc = ReadBool(map, "ExitWithEsc", settings.ExitWithEsc);
            return settings;
        }

        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# BrowserKiosk 配置文件（保存在程序所在目录）");
            sb.AppendLine("# Url：要全屏显示的链接");
            sb.AppendLine("# AutoStart：1 = 开机自动全屏打开");
            sb.AppendLine("# TopMost：1 = 窗口始终置顶");
            sb.AppendLine("# ExitWithEsc：1 = 按 Esc 退出全屏");
            sb.AppendLine("Url=" + Url);
            sb.AppendLine("AutoStart=" + (AutoStart ? "1" : "0"));
            sb.AppendLine("TopMost=" + (TopMost ? "1" : "0"));
            sb.AppendLine("ExitWithEsc=" + (ExitWithEsc ? "1" : "0"));
            // Replaces the whole file as UTF-8 without a BOM, so hand-added keys or comments are
            // lost. Write errors propagate to the caller.
            File.WriteAllText(ConfigPath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// After trimming and lower-casing, 1/true/yes/on give true and 0/false/no/off give false.
        /// Missing, empty or unrecognized values such as "2" return fallback.
        /// </summary>
        private static bool ReadBool(Dictionary<string, string> map, string key, bool fallback)
        {
            string raw;
            if (!map.TryGetValue(key, out raw) || string.IsNullOrEmpty(raw))
            {
                return fallback;
            }
            switch (raw.Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                case "on":
                    return true;
                case "0":
                case "false":
                case "no":
                case "off":
                    return false;
                default:
                    return fallback;
            }
        }
    }
}
