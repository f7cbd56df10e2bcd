/*
 * Exercises the plugin's settings handling: an old-format settings file is migrated into the
 * current config, edits saved while the host runs take effect, and the private static parsers
 * Split2, TryParseColor and OldSection are reached through reflection with table-driven cases. The
 * end-to-end tests run on a fresh HostProcess and pick their evidence out of the Transcript by
 * echoed action and occurrence number.
 */
using System;
using System.IO;
using System.Reflection;
using UltimateScan;
using Xunit;

namespace UltimateScanner.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void AnOldSettingsFileIsMigratedIntoTheCurrentOne()
        {
            using HostProcess game = new HostProcess();
            // The legacy file is written under the old name before the host starts, so the plugin
            // finds it on load; it holds the split layout the assertions expect to be folded:
            // separate Offset X/Y and Line Color keys, AutoDisplay in a second section, and the
            // (NEW) scan section.
            File.WriteAllText(Path.Combine(game.ConfigFolder, "UltimateScan.cfg"),
                "[General]\nColor Mode = Normal\n\n[AutoTerminalScan (NEW)]\nInterval Scan = 12pm, 6pm, 10pm\nChatAutoScan = true\n"
                + "Scan Format = Count:{insideamount}/{outsideamount} Value:{insidevalue}/{outsidevalue}\n\n"
                + "[AutoTerminalScan]\nAutoDisplay = false\n\n[2 Quota (old)]\nQuota Label = DUE\nOffset X = 60\nOffset Y = -20\n\n"
                + "[3 ShipLootCruiser]\nColor = #FF0000\nLine Color = #00FF00\n");
            Transcript t = game.Run("land 71 Gordion", "hud", "scan", "hud", "leave", "land 41 Experimentation", "scrap 4 outside", "time 7:00 am");
            string cfg = File.ReadAllText(game.ConfigPath);
            // After migration the old file is kept with a .old suffix, and the settings live only
            // in ConfigPath.
            Assert.True(File.Exists(Path.Combine(game.ConfigFolder, "UltimateScan.cfg.old")));
            Assert.False(File.Exists(Path.Combine(game.ConfigFolder, "UltimateScan.cfg")));
            // Each kept value is checked in its new shape: Quota Label becomes the first Labels
            // entry beside OVERTIME, Offset X/Y merge into one pair, Color and Line Color into one
            // pair, and the old Scan Format gives way to one starting In/Out:. The newline after
            // Interval Scan = 1 stops a value such as 12 from matching.
            foreach (string kept in new[] { "Color Mode = Normal", "AutoDisplay = false", "Labels = DUE, OVERTIME", "Offset = 60, -20",
                "Color = #FF0000, #00FF00", "Interval Scan = 1\n", "ChatAutoScan = true", "Scan Format = In/Out:" })
                Assert.Contains(kept, cfg);
            foreach (string gone in new[] { "[General]", "(NEW)", "[2 Quota (old)]", "Quota Label", "Offset X", "Line Color", "12pm" })
                Assert.DoesNotContain(gone, cfg);
            // AutoDisplay came from two old sections but must appear exactly once; Split yields
            // one more piece than there are matches.
            Assert.Equal(1, cfg.Split("AutoDisplay =").Length - 1);
            // With AutoDisplay false, the quota row is absent before the scan. After the scan it
            // sits at 1020,110, the default 960,130 moved by the old offset 60,-20, and the ship
            // row takes the old text and line colours.
            Assert.DoesNotContain("DUE", t.After("hud", 1));
            Assert.Contains("hud: DUE: $0/130 | text #00F2E6 | line #00F2E6 | at 1020,110 |", t.After("hud", 2));
            Assert.Contains("hud: SHIP:$0(0) | text #FF0000 | line #00FF00 |", t.After("hud", 2));
            // The colour is matched only through five hex digits, leaving the last one open. The
            // counts 0/1 and 0/4 come from the single 4-value scrap placed outside.
            Assert.Contains("[chat, everyone] <color=#FFFF0", t.After("time 7:00 am"));
            Assert.Contains(">In/Out:0/1 Value:0/4</color>", t.After("time 7:00 am"));
        }

        [Fact]
        public void SavingTheConfigWhileRunningAppliesTheChange()
        {
            using HostProcess game = new HostProcess();
            // Start is called directly instead of Run so the host stays alive, and waiting for the
            // first quota row makes sure the default config has been written before the test
            // rewrites it.
            game.Start();
            game.Send("land 71 Gordion", "hud");
            game.WaitFor("hud: QUOTA:");
            // Each Replace must match a default line exactly; if a default changes, Replace does
            // nothing and only the assertions below reveal it.
            string cfg = File.ReadAllText(game.ConfigPath).Replace("Labels = QUOTA, OVERTIME", "Labels = OWED, BONUS")
                .Replace("Color Mode = Rainbow", "Color Mode = Normal").Replace("Quota Color = #00F2E6, #00F2E6", "Quota Color = #FF0000, #0000FF");
            File.WriteAllText(game.ConfigPath, cfg);
            // The 1.5 s wait is the time allowed for the saved file to be picked up before the
            // second hud dump.
            Transcript t = game.Run("wait 1.5", "hud");
            Assert.Contains("hud: OWED: $0/130 | text #FF0000 | line #0000FF |", t.After("hud", 2));
            Assert.Contains("hud: BONUS: $0 | text #00F2E6 |", t.After("hud", 2));
        }

        /// <summary>
        /// Invokes a private static method of UltimateScanPlugin and returns the same argument
        /// array, because reflection writes out-parameter results back into that array; the
        /// method's own return value is dropped.
        /// </summary>
        private static object[] Call(string name, params object[] args)
        {
            typeof(UltimateScanPlugin).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            return args;
        }

        [Theory]
        [InlineData("#AAAAAA, #BBBBBB", null, "#AAAAAA", "#BBBBBB")]
        [InlineData(" #AAAAAA ", null, "#AAAAAA", "#AAAAAA")]       // one colour serves text and line
        [InlineData("DUE", "OVERTIME", "DUE", "OVERTIME")]          // the second's fallback
        [InlineData(null, "OVERTIME", "", "OVERTIME")]
        public void Split2SplitsAtTheFirstComma(string value, string second, string a, string b)
        {
            // The last two arguments are Split2's outputs, read back from slots 2 and 3. For "
            // #AAAAAA " with no fallback both come out as the trimmed colour; for a null value the
            // first is empty and the second is the fallback.
            object[] r = Call("Split2", value, second, null, null);
            Assert.Equal(a, r[2]);
            Assert.Equal(b, r[3]);
        }

        [Theory]
        [InlineData("#FF8000", true, 1f, 0.50196f, 0f)]
        [InlineData("ff800080", true, 1f, 0.50196f, 0f)]            // alpha is read past
        [InlineData("#FFF", false, 0f, 0f, 0f)]
        [InlineData("#GGGGGG", false, 0f, 0f, 0f)]
        [InlineData("", false, 0f, 0f, 0f)]
        public void TryParseColorReadsSixHexDigits(string hex, bool ok, float r, float g, float b)
        {
            // The three zeros are slots for the r, g and b outputs, and a rejected input must
            // leave them at 0.
            object[] a = { hex, 0f, 0f, 0f };
            Assert.Equal(ok, (bool)typeof(UltimateScanPlugin).GetMethod("TryParseColor", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a));
            // Compared to four places because 0x80 gives 128 / 255 ≈ 0.50196.
            Assert.Equal(r, (float)a[1], 4);
            Assert.Equal(g, (float)a[2], 4);
            Assert.Equal(b, (float)a[3], 4);
        }

        [Theory]
        [InlineData("60, 120", 60f, 120f)]
        [InlineData("(5; -3.5)", 5f, -3.5f)]
        [InlineData("7", 7f, 0f)]
        [InlineData("x, 2", 0f, 2f)]
        [InlineData(null, 0f, 0f)]
        public void ParseOffsetReadsXAndY(string text, float x, float y)
        {
            float px, py;
            // Per the cases, commas or semicolons and surrounding parentheses are accepted, and an
            // absent or unreadable part becomes 0: "7" gives 7,0, "x, 2" gives 0,2, and null gives
            // 0,0.
            UltimateScanPlugin.ParseOffset(text, out px, out py);
            Assert.Equal(x, px);
            Assert.Equal(y, py);
        }

        [Theory]
        [InlineData("2 UiSellTracker", UltimateScanPlugin.SecQuota, true)]
        [InlineData("2 Quota (old)", UltimateScanPlugin.SecQuota, true)]
        [InlineData("20 Other", UltimateScanPlugin.SecQuota, false)]
        [InlineData("3 ShipLootCruiser", UltimateScanPlugin.SecShip, true)]
        [InlineData("3 ShipLootCruiser (old)", UltimateScanPlugin.SecShip, false)]
        public void OnlyTheQuotaSectionMatchesOlderNamesByPrefix(string found, string section, bool matches)
        {
            // OldSection(found, section) decides whether a found section name counts as the given
            // current section. The quota section accepts other names after "2 " but not "20
            // Other", and the ship section accepts only its exact name.
            Assert.Equal(matches, (bool)typeof(UltimateScanPlugin).GetMethod("OldSection", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { found, section }));
        }
    }
}
