/*
 * End-to-end tests of the combined plugin cover the load log and generated config sections, the
 * chat Cruiser scan, and the ship total row. They also cover Cruiser rows on a scan, the handling
 * of separately installed CruiserScrapCounter and ShipLootCruiser plugins, and how bodies and a
 * magneted Cruiser are counted. Each test writes config into a fresh HostProcess, runs a scripted
 * action list, and matches chat lines and hud dumps picked from the Transcript.
 */
using System;
using System.IO;
using UltimateScan;
using Xunit;

namespace UltimateScanner.Tests
{
    public class HudPluginTests
    {
        /// <summary>
        /// Switches off rainbow colouring so the dumps show fixed colours that can be matched.
        /// </summary>
        private const string Normal = "[3 ShipLootCruiser General]\nColor Mode = Normal\n";

        [Fact]
        public void LoadingLogsEveryPartAndWritesTheConfigFile()
        {
            using HostProcess game = new HostProcess();
            // Run with no actions still sends quit, and the load log is the step under the empty
            // action.
            string log = game.Run().After("");
            foreach (string line in new[] {
                "[Info   :Ultimate Scanner] Ultimate Scanner v1.0.0 loading...",
                "Loaded CruiserScrapCounter.", "Loaded ShipLootCruiser.", "Animation hooks: HUDManager.Update",
                "Self-check: CruiserScrapCounter OK, patched 1 game method(s): HUDManager.PingScan_performed",
                "Self-check: QuotaTracker OK, patched 6 game method(s)",
                "Self-check: ShipLootCruiser OK, patched 1 game method(s): HUDManager.PingScan_performed",
                "Ultimate Scanner finished loading." })
                Assert.Contains(line, log);
            string cfg = File.ReadAllText(game.ConfigPath);
            // No Config call was made, so this file exists only because loading wrote it.
            foreach (string section in new[] { "0 Shared Config All Mods", "1 CruiserScrapCounter", "2 UiSellTracker",
                "3 ShipLootCruiser", "3 ShipLootCruiser General", "AutoTerminalScan" })
                Assert.Contains("[" + section + "]", cfg);
        }

        [Fact]
        public void CruiserScanReportsTheCruiserOrSaysItIsUnavailable()
        {
            using HostProcess game = new HostProcess();
            Transcript t = game.Run("land 41 Experimentation", "chat /scan -c", "cruiser", "scrap 7 cruiser", "scrap 30 outside",
                "scrap 5 ship", "chat /scan -c");
            // Without a Cruiser the reply goes only to the player. Afterwards it goes to everyone:
            // 7 of 37 = 7 + 30 in value and 1 of 2 items, with the ship's 5 left out.
            Assert.Contains("[chat, own] <color=#FFFF00>Cruiser Unavailable</color>", t.After("chat /scan -c", 1));
            Assert.Matches(@"\[chat, everyone\] <color=#FFFF0[01]>Cruiser:7/37 Count:1/2</color>", t.After("chat /scan -c", 2));
        }

        [Fact]
        public void ShipTotalShowsInTheShipAndFollowsLootMovedIn()
        {
            using HostProcess game = new HostProcess();
            // Color gives text then line colour, Offset shifts the row, and {value} and {count}
            // become the ship total and item count.
            game.Config(Normal + "[3 ShipLootCruiser]\nColor = #112233, #445566\nOffset = -10, 10\nFormat = HOLD ${value} x{count}\n");
            Transcript t = game.Run("land 41 Experimentation", "scrap 20 ship", "scrap 30 outside", "wait 1.2", "hud", "move 2 ship", "hud");
            // 950,240 is the default 960,230 moved by -10, 10.
            Assert.Contains("hud: HOLD $20 x1 | text #112233 | line #445566 | at 950,240 |", t.After("hud", 1));
            // Moving the 30-value scrap in raises the total to 20 + 30 = 50 over two items.
            Assert.Contains("hud: HOLD $50 x2 |", t.After("hud", 2));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OutsideTheShipAScanShowsTheShipTotalOnlyWithShowAnywhere(bool anywhere)
        {
            using HostProcess game = new HostProcess();
            // With AutoDisplay off, only the scan taken outside can bring up the ship row.
            game.Config("[0 Shared Config All Mods]\nAutoDisplay = false\n[3 ShipLootCruiser]\nShow Anywhere = " + (anywhere ? "true" : "false") + "\n");
            Transcript t = game.Run("land 41 Experimentation", "scrap 20 ship", "player outside", "scan", "hud");
            Assert.Equal(anywhere, t.After("hud").Contains("hud: SHIP:$20(1) |"));
        }

        [Fact]
        public void CruiserRowsShowOutsideOnAScanWithTheirSettings()
        {
            using HostProcess game = new HostProcess();
            // The escaped \n splits the format into two rows: {0}/{1} take Cruiser Color and
            // {2}/{3} take Count Color, and one colour serves both text and line.
            game.Config(Normal + "[0 Shared Config All Mods]\nAutoDisplay = false\n"
                + "[1 CruiserScrapCounter]\nCruiser Color = #FF0000\nCount Color = #00FF00, #0000FF\nOffset = 5, -5\nFormat = Car: {0}/{1}\\nItems: {2}/{3}\n");
            Transcript t = game.Run("land 41 Experimentation", "cruiser", "scrap 7 cruiser", "scrap 30 outside", "player outside",
                "hud", "scan", "hud", "player inside", "scan", "hud");
            // Before the scan nothing shows. 965,165 and 965,145 are the defaults 960,170 and
            // 960,150 moved by 5, -5. After going back inside, a scan no longer shows the rows.
            Assert.DoesNotContain("Car:", t.After("hud", 1));
            Assert.Contains("hud: Car: 7/37 | text #FF0000 | line #FF0000 | at 965,165 |", t.After("hud", 2));
            Assert.Contains("hud: Items: 1/2 | text #00FF00 | line #0000FF | at 965,145 |", t.After("hud", 2));
            Assert.DoesNotContain("Car:", t.After("hud", 3));
        }

        [Fact]
        public void InstalledOriginalsAreSwitchedOffForTheEmbeddedCopies()
        {
            using HostProcess game = new HostProcess();
            // Both plugins are written into plugins from resources embedded in the plugin
            // assembly, so loading has to detect and disable them.
            foreach (string name in new[] { "CruiserScrapCounter", "ShipLootCruiser" })
                using (Stream dll = typeof(AutoScan).Assembly.GetManifestResourceStream("UltimateScan." + name + ".dll"))
                using (FileStream file = File.Create(Path.Combine(game.Plugins, name + ".dll")))
                    dll.CopyTo(file);
            game.Config("[1 CruiserScrapCounter]\nFormat = Car: {0}/{1}\\nItems: {2}/{3}\n");
            // The only scrap is the 7 in the Cruiser, so the configured row must read 7/7.
            Transcript t = game.Run("land 41 Experimentation", "cruiser", "scrap 7 cruiser", "player outside", "scan", "hud");
            Assert.Contains("The original CruiserScrapCounter is installed. It was switched off", t.After(""));
            Assert.Contains("The original ShipLootCruiser is installed. It was switched off", t.After(""));
            Assert.Contains("Self-check: CruiserScrapCounter OK", t.After(""));
            // The originals' own rows (their default format) would show beside the embedded ones.
            Assert.Contains("hud: Car: 7/7 |", t.After("hud"));
            Assert.DoesNotContain("hud: Cruiser:", t.After("hud"));
        }

        [Theory]
        [InlineData(false, "In/Out:0/1 Value:0/160", "Cruiser:40/200 Count:1/2", "SHIP:$50(2)")]
        [InlineData(true, "In/Out:0/2 Value:0/240", "Cruiser:40/280 Count:1/3", "SHIP:$70(3)")]
        public void BodiesCountOnlyWithScanBodiesAndAMagnetedCruiserCountsAsTheShip(bool bodies, string scan, string cruiser, string ship)
        {
            using HostProcess game = new HostProcess();
            // Counting bodies adds the 80 outside body to the scan (160 → 240, 1 → 2 items) and
            // the Cruiser total (200 → 280). It also adds the 20 ship body to the ship, which with
            // the magneted Cruiser's 40 goes from 10 + 40 = 50 over two items to 70 over three.
            game.Config("[0 Shared Config All Mods]\nScan Bodies = " + (bodies ? "true" : "false") + "\n");
            Transcript t = game.Run("land 41 Experimentation", "cruiser magneted", "scrap 10 ship", "scrap 20 ship body", "scrap 40 cruiser",
                "scrap 80 outside body", "scrap 160 outside", "chat /scan", "chat /scan -c", "wait 1.2", "hud");
            Assert.Contains(scan + "</color>", t.After("chat /scan"));
            Assert.Contains(cruiser + "</color>", t.After("chat /scan -c"));
            Assert.Contains("hud: " + ship + " |", t.After("hud"));
        }
    }
}
