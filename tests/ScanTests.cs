/*
 * Tests the scan command. One test drives a hosted game process through chat and landing commands
 * and checks the scan replies. The others call the text filling, colour decoration and argument
 * parsing helpers directly. The shared collection keeps these tests from running in parallel with
 * others that touch the same static state.
 */
using System;
using UltimateScan;
using Xunit;

namespace UltimateScanner.Tests
{
    [Collection("static state")]
    public class ScanTests
    {
        [Fact]
        public void ScanCountsScrapInsideAndOutsideOnAMoonOnly()
        {
            using HostProcess game = new HostProcess();
            // Only the two inside items (50+30=80) and the one outside item (20) count; the ship,
            // cruiser and body scrap are left out, so the expected result is 2/1 and 80/20.
            Transcript t = game.Run("chat /scan", "land 71 Gordion", "chat /scan", "leave",
                "land 41 Experimentation", "scrap 50 inside", "scrap 30 inside", "scrap 20 outside", "scrap 5 ship",
                "cruiser", "scrap 7 cruiser", "scrap 9 outside body", "chat /scan", "chat /scan x");
            Assert.Contains("[chat, own] The ship is not on a moon.", t.After("chat /scan", 1));
            Assert.Contains("[chat, own] There is no scrap to scan on this moon.", t.After("chat /scan", 2));
            // The colour may end in 00 or 01 because the shade alternates between announcements.
            Assert.Matches(@"\[chat, everyone\] <color=#FFFF0[01]>In/Out:2/1 Value:80/20</color>", t.After("chat /scan", 3));
            Assert.Contains("[chat, own] Invalid arguments. Usage: /scan, /scan -c", t.After("chat /scan x"));
        }

        [Fact]
        public void ScanTextFillsThePlaceholdersInAnyCase()
        {
            // Placeholder names match in any case, and a literal backslash-n becomes a newline.
            Assert.Equal("In 2/3\nValue 40$/60", AutoScan.ScanText("In {InsideAmount}/{outsideamount}\\nValue {insidevalue}$/{OUTSIDEVALUE}", 2, 3, 40, 60));
        }

        [Fact]
        public void DecorateAlternatesTheShadeAndKeepsItWithoutAColour()
        {
            // AnnounceColor is static, so it is restored in finally for other tests.
            string saved = AutoScan.AnnounceColor;
            try
            {
                AutoScan.AnnounceColor = "ff8800";
                Assert.Equal("<color=#FF8800>m</color>", AutoScan.Decorate("m", false));
                Assert.Equal("<color=#FF8801>m</color>", AutoScan.Decorate("m", true));
                // Two calls in a row differ because the default shade flips on each call.
                Assert.NotEqual(AutoScan.Decorate("m"), AutoScan.Decorate("m"));
                AutoScan.AnnounceColor = "";
                Assert.Equal("m", AutoScan.Decorate("m", false));
                Assert.Equal("<alpha=#FE>m<alpha=#FF>", AutoScan.Decorate("m", true));
            }
            finally { AutoScan.AnnounceColor = saved; }
        }

        /// <summary>
        /// The optional -c must come before on or off, with case and extra spaces ignored; want is
        /// null when neither on nor off is given.
        /// </summary>
        [Theory]
        [InlineData("", false, null)]
        [InlineData("  -C   ON ", true, true)]
        [InlineData("off", false, false)]
        [InlineData("-c", true, null)]
        public void ScanArgsReadAnOptionalCruiserFlagThenOnOrOff(string args, bool cruiser, bool? want)
        {
            bool c;
            bool? w;
            ScanArgs.Parse(args, out c, out w);
            Assert.Equal(cruiser, c);
            Assert.Equal(want, w);
        }

        /// <summary>
        /// On or off before -c, a second on/off word, or an unknown word all throw.
        /// </summary>
        [Theory]
        [InlineData("on -c")]
        [InlineData("-c on off")]
        [InlineData("maybe")]
        public void ScanArgsRejectAnythingElse(string args)
        {
            bool c;
            bool? w;
            Assert.Throws<ChatCommandAPI.InvalidArgumentsException>(() => ScanArgs.Parse(args, out c, out w));
        }
    }
}
