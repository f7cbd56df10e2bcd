/*
 * Checks how HUD rows are coloured, both through scripted HostProcess runs, whose hud snapshots
 * list each row with its text colour, and through UltimateScanPlugin's colour helpers, reaching
 * the private Gradient and Resolve by reflection. The UltimateStyle tests build bare rows and
 * advance them with Engine.Frame and UltimateStyle.Tick. UltimateStyle's slots are static, so rows
 * from earlier tests may still hold slots.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using TMPro;
using UltimateScan;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace UltimateScanner.Tests
{
    public class ColourTests
    {
        /// <summary>
        /// Writes the colour mode into the ShipLootCruiser section and turns the day-start scan
        /// off.
        /// </summary>
        private static HostProcess Game(string mode)
        {
            return new HostProcess().Config("[3 ShipLootCruiser General]\nColor Mode = " + mode + "\n[AutoTerminalScan]\nAutoTerminalScanDayStart = false\n");
        }

        private static string Colour(string hud, string row)
        {
            // Returns the hex colour after "| text " on the snapshot line whose row starts with
            // the given name, or an empty string when no line matches.
            return Regex.Match(hud, "hud: " + Regex.Escape(row) + @"[^|]* \| text (#\w{6})").Groups[1].Value;
        }

        [Theory]
        [InlineData("Rainbow")]
        [InlineData("RGB")]
        [InlineData("Fire")]
        public void AnimatedModesRepaintEveryRow(string mode)
        {
            using HostProcess game = Game(mode);
            Transcript t = game.Run("land 71 Gordion", "hud", "wait 0.2", "hud");
            foreach (string row in new[] { "QUOTA", "OVERTIME", "SHIP" })
            {
                string a = Colour(t.After("hud", 1), row), b = Colour(t.After("hud", 2), row);
                Assert.NotEqual("#00F2E6", a);
                // RGB may only use the three pure primaries, and Fire keeps the red byte at D0 or
                // above.
                if (mode == "RGB") Assert.Matches("#(FF0000|00FF00|0000FF)", a);
                if (mode == "Fire") Assert.Matches("#[D-F][0-9A-F]", a);
                // Every mode but RGB must have moved to another colour within the 0.2 seconds.
                if (mode != "RGB") Assert.NotEqual(a, b);
            }
        }

        [Fact]
        public void NegativePaintsTheOppositeOfTheScreenBehindEachRow()
        {
            using HostProcess game = Game("Negative");
            Transcript t = game.Run("land 71 Gordion", "backdrop FF0000", "wait 2", "hud", "backdrop 0000FF", "wait 2", "hud");
            // Negative takes the complement of the screen behind the row: red FF0000 gives 00FFFF
            // and blue 0000FF gives FFFF00; every on-screen pixel read back in the engine stub is
            // the backdrop colour.
            Assert.Equal("#00FFFF", Colour(t.After("hud", 1), "QUOTA"));
            Assert.Equal("#00FFFF", Colour(t.After("hud", 1), "SHIP"));
            Assert.Equal("#FFFF00", Colour(t.After("hud", 2), "OVERTIME"));
        }

        [Fact]
        public void DebugColorCycleStepsThroughTheModesOnRightClicks()
        {
            using HostProcess game = new HostProcess().Config("[3 ShipLootCruiser General]\nDebug Color Cycle = true\n");
            Transcript t = game.Run("scan", "scan", "scan", "scan", "hud");
            // With Debug Color Cycle on, each right-click scan steps to the next of the 12 modes
            // and names it in own chat; after four, the SHIP row shows Fire's colours.
            Assert.Contains("[chat, own] <color=#FFFF00>Color mode 1/12: Rainbow</color>", t.After("scan", 1));
            Assert.Contains("Color mode 2/12: RGB", t.After("scan", 2));
            Assert.Contains("Color mode 4/12: Fire", t.After("scan", 4));
            Assert.Matches("#[D-F][0-9A-F]", Colour(t.After("hud"), "SHIP"));
        }

        private static readonly MethodInfo Gradient = typeof(UltimateScanPlugin).GetMethod("Gradient", BindingFlags.NonPublic | BindingFlags.Static);

        private static float[] Blend(float[][] stops, float u)
        {
            // Gradient returns its colour through three out parameters, which reflection writes
            // back into the argument array, so slots 2 to 4 are read after the call.
            object[] a = { stops, u, 0f, 0f, 0f };
            Gradient.Invoke(null, a);
            return new[] { (float)a[2], (float)a[3], (float)a[4] };
        }

        [Fact]
        public void GradientEasesBetweenStopsAndWrapsBackToTheFirst()
        {
            float[][] stops = { new[] { 0f, 0f, 0f }, new[] { 1f, 1f, 1f } };
            // With two stops the cycle runs black to white over u 0 to 0.5 and back over 0.5 to 1.
            // At u = 0.1 the segment is 0.2 done, and smoothstep gives 3 × 0.04 − 2 × 0.008 =
            // 0.104. u = −1.2 wraps to 0.8, and 0.75 is halfway back, 0.5.
            Assert.Equal(new[] { 0f, 0f, 0f }, Blend(stops, 0f));
            Assert.Equal(new[] { 1f, 1f, 1f }, Blend(stops, 0.5f));
            Assert.Equal(0.104f, Blend(stops, 0.1f)[0], 3);          // smoothstep, not a straight line
            Assert.Equal(Blend(stops, 0.8f)[0], Blend(stops, -1.2f)[0], 4);
            Assert.Equal(0.5f, Blend(stops, 0.75f)[1], 3);            // from the last stop back to the first
        }

        [Fact]
        public void PaletteGivesEachRowItsOwnPhaseAndWhiteOutsideThePalettes()
        {
            float r, g, b, r2, g2, b2;
            // Row 2 gets a different green from row 0 at the same time, Disco gives one colour at
            // 0.1 and 0.2, and mode 1 gives white.
            UltimateScanPlugin.Palette(5, 0f, 0, out r, out g, out b);       // Ocean, its first stop
            Assert.Equal(new[] { 0f, .25f, .9f }, new[] { r, g, b });
            UltimateScanPlugin.Palette(5, 0f, 2, out r2, out g2, out b2);
            Assert.NotEqual(g, g2);
            UltimateScanPlugin.Palette(11, 0.1f, 1, out r, out g, out b);     // Disco: the same step, the same colour
            UltimateScanPlugin.Palette(11, 0.2f, 1, out r2, out g2, out b2);
            Assert.Equal(new[] { r, g, b }, new[] { r2, g2, b2 });
            UltimateScanPlugin.Palette(1, 3f, 0, out r, out g, out b);        // Rainbow has no palette
            Assert.Equal(new[] { 1f, 1f, 1f }, new[] { r, g, b });
        }

        [Fact]
        public void OppositeIsTheComplementExceptNearMidGrey()
        {
            // Red gives its complement, cyan. Near mid-grey the plain complement would stay close
            // to the colour itself, so 0.5 becomes 0.05 and 0.3 becomes 0.95 rather than 0.7,
            // while 0.2 keeps its plain complement, 0.8.
            Color c = UltimateScanPlugin.Opposite(new Color(1f, 0f, 0f));
            Assert.Equal(new[] { 0f, 1f, 1f }, new[] { c.r, c.g, c.b });
            Assert.Equal(0.05f, UltimateScanPlugin.Opposite(new Color(.5f, .5f, .5f)).r, 3);
            Assert.Equal(0.95f, UltimateScanPlugin.Opposite(new Color(.3f, .3f, .3f)).r, 3);
            Assert.Equal(0.8f, UltimateScanPlugin.Opposite(new Color(.2f, .2f, .2f)).r, 3);
        }

        [Fact]
        public void ResolveTakesTheDebugCycleThenRandomThenTrueRandomThenTheName()
        {
            string dir = Path.Combine(Path.GetTempPath(), "us-resolve-" + Guid.NewGuid().ToString("N"));
            try
            {
                ConfigFile file = new ConfigFile(Path.Combine(dir, "t.cfg"), false) { SaveOnConfigSet = false };
                ConfigEntry<string> mode = file.Bind("s", "Color Mode", "rgb");
                ConfigEntry<bool> debug = file.Bind("s", "Debug", false);
                // Made with Activator rather than AddComponent, so no Awake runs; the two config
                // entries go into its private fields directly.
                UltimateScanPlugin plugin = (UltimateScanPlugin)Activator.CreateInstance(typeof(UltimateScanPlugin));
                Type t = typeof(UltimateScanPlugin);
                t.GetField("_modeEntry", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, mode);
                t.GetField("_debugCycle", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, debug);
                FieldInfo pickNew = t.GetField("_pickNew", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo resolve = t.GetMethod("Resolve", BindingFlags.NonPublic | BindingFlags.Instance);
                Func<string> now = () => resolve.Invoke(plugin, null).ToString();

                // Names match regardless of case and come back in the mode's own spelling; an
                // unknown name falls back to Normal.
                Assert.Equal("Rgb", now());
                mode.Value = "Sparkle";
                Assert.Equal("Normal", now());
                mode.Value = "Random";
                string day = now();
                Assert.NotEqual("Normal", day);
                // Setting _pickNew does what a right-click request does; Random keeps its pick
                // within the day regardless.
                pickNew.SetValue(plugin, true);
                Assert.Equal(day, now());                 // Random keeps its mode for the day
                mode.Value = "TrueRandom";
                string first = now();
                Assert.Equal(first, now());              // until a right-click asks for a new one
                // Debug Color Cycle overrides the configured mode: the first request still shows
                // entry 1, Rainbow, and the next moves to entry 2, Rgb.
                debug.Value = true;
                Assert.Equal("Rainbow", now());
                pickNew.SetValue(plugin, true);
                Assert.Equal("Rainbow", now());          // the first step shows entry 1 of 12
                pickNew.SetValue(plugin, true);
                Assert.Equal("Rgb", now());
            }
            finally { try { Directory.Delete(dir, true); } catch (Exception) { } }
        }

        /// <summary>
        /// A bare HUD row: an Image on the root for its line and a TextMeshProUGUI on a child named
        /// Text.
        /// </summary>
        private static TMP_Text Row(string name, out Image line)
        {
            GameObject root = new GameObject(name);
            line = root.AddComponent<Image>();
            GameObject text = new GameObject("Text");
            text.transform.SetParent(root.transform, false);
            return text.AddComponent<TextMeshProUGUI>();
        }

        [Fact]
        public void UltimateStyleKeepsARowsSlotAndRepaintsItsColoursAfterAnAnimatedMode()
        {
            UltimateStyle.Mode = 0;
            Image line;
            TMP_Text text = Row("a", out line);
            UltimateStyle.Row(line.gameObject, text, true, 1f, 0f, 0f, true, 0f, 0f, 1f);
            int slots = UltimateStyle.RowCount(), i = 0;
            while (!ReferenceEquals(UltimateStyle.TextAt(i), text)) i++;
            // Registering the same row again keeps its slot and the count, and the line takes the
            // given blue.
            UltimateStyle.Row(line.gameObject, text, true, 1f, 0f, 0f, true, 0f, 0f, 1f);
            Assert.Equal(slots, UltimateStyle.RowCount());
            Assert.Same(text, UltimateStyle.TextAt(i));
            Assert.Equal(new Color(0f, 0f, 1f, 1f), line.color);

            // In Negative mode an environment colour set for the slot is used as is, green for
            // text and line alike; once cleared, the text shows the inverse of its red, cyan.
            UltimateStyle.Mode = 3;                       // Negative: the environment colour, else the inverse
            UltimateStyle.SetEnv(i, 0f, 1f, 0f);
            Engine.Frame();
            UltimateStyle.Tick();
            Assert.Equal(new Color(0f, 1f, 0f, 1f), text.color);
            Assert.Equal(new Color(0f, 1f, 0f, 1f), line.color);
            UltimateStyle.ClearEnv();
            Engine.Frame();
            UltimateStyle.Tick();
            Assert.Equal(new Color(0f, 1f, 1f, 1f), text.color);
            UltimateStyle.Mode = 0;
            UltimateStyle.Tick();
            Assert.Equal(new Color(1f, 0f, 0f, 1f), text.color);
            Assert.Equal(new Color(0f, 0f, 1f, 1f), line.color);
        }

        [Fact]
        public void UltimateStyleReusesTheSlotOfADestroyedRowOnceAllEightAreTaken()
        {
            UltimateStyle.Mode = 0;
            Image line;
            // Earlier tests may already hold slots, so this only fills up to eight.
            while (UltimateStyle.RowCount() < 8)
            {
                TMP_Text t = Row("fill", out line);
                UltimateStyle.Row(line.gameObject, t, false, 0f, 0f, 0f, false, 0f, 0f, 0f);
            }
            const int gone = 5;
            // Destroying the Text object makes the slot's TMP_Text equal null under the stub's ==
            // operator, so the next new row takes that slot and the count stays eight.
            UnityEngine.Object.Destroy(UltimateStyle.TextAt(gone).gameObject);
            TMP_Text late = Row("late", out line);
            UltimateStyle.Row(line.gameObject, late, false, 0f, 0f, 0f, false, 0f, 0f, 0f);
            Assert.Same(late, UltimateStyle.TextAt(gone));
            Assert.Equal(8, UltimateStyle.RowCount());
            UltimateStyle.SetEnv(8, 1f, 1f, 1f);          // out of range: ignored
        }
    }
}
