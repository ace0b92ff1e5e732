/*
 * Checks that AppSettings values survive a save and load through its file, how Load reads
 * hand-written text, and that Program.LogLine appends timestamped lines and starts over on an
 * oversized log.
 */
using System.IO;
using Xunit;

namespace BrowserKiosk.Tests
{
    /// <summary>
    /// Job 8 (BrowserKiosk.ini) and job 9 (BrowserKiosk.log).
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void SaveThenLoadGivesTheSameValues()
        {
            new AppSettings { Url = "http://127.0.0.1:8080/a", AutoStart = true, TopMost = false, ExitWithEsc = false }.Save();

            AppSettings loaded = AppSettings.Load();

            Assert.Equal("http://127.0.0.1:8080/a", loaded.Url);
            Assert.True(loaded.AutoStart);
            Assert.False(loaded.TopMost);
            Assert.False(loaded.ExitWithEsc);
        }

        [Fact]
        public void LoadMatchesKeysIgnoringCaseKeepsTheLastValueAndDefaultsForUnknownText()
        {
            // Keys match regardless of case and spacing, and a repeated key keeps its last value.
            // "off" reads as false and "yes" as true, while unrecognised text such as "maybe"
            // leaves the default, which the assertion shows is true for ExitWithEsc.
            File.WriteAllLines(AppSettings.ConfigPath, new[]
            {
                "[Main]", "url=http://first.example/", "URL = http://last.example/",
                "topmost=off", "ExitWithEsc=maybe", "AutoStart=yes",
            });
            AppSettings loaded = AppSettings.Load();
            Assert.Equal("http://last.example/", loaded.Url);
            Assert.False(loaded.TopMost);
            Assert.True(loaded.ExitWithEsc);
            Assert.True(loaded.AutoStart);

            // An empty value counts as absent, so Url falls back to the default of a new
            // AppSettings.
            File.WriteAllText(AppSettings.ConfigPath, "Url=\n");
            Assert.Equal(new AppSettings().Url, AppSettings.Load().Url);
        }

        [Fact]
        public void LogLineAppendsDatedLinesAndStartsAfreshPast256KB()
        {
            // A log one byte over 256 KB makes the first LogLine start a new file. Only the two
            // new lines remain, and the second carries a date and time before its text.
            File.WriteAllText(Program.LogPath, new string('x', 256 * 1024 + 1));

            Program.LogLine("第一行");
            Program.LogLine("第二行");

            string[] lines = File.ReadAllLines(Program.LogPath);
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  第二行$", lines[1]);
        }
    }
}
