/*
 * Covers the quota and overtime rows through desk deposits and a sale, the scan-triggered rows
 * when AutoDisplay is off, and the /overtime chat command. It also tests the pure
 * QuotaTracker.Numbers and RealDays helpers with hand-traced values.
 */
using System;
using UltimateScan;
using Xunit;

namespace UltimateScanner.Tests
{
    public class QuotaTests
    {
        [Fact]
        public void QuotaRowsFollowTheDeskAndTheSale()
        {
            using HostProcess game = new HostProcess();
            // Each desk step adds the deposit times the rate, rounded down: 120 × 0.5 = 60 gives
            // 160, then 81 × 0.5 = 40.5 adds 40 for 200.
            Transcript t = game.Run("quota 300 100 2 0.5", "land 71 Gordion", "scrap 120 outside", "scrap 81 outside",
                "hud", "desk 1", "hud", "desk 2", "hud", "sell", "hud");
            Assert.Contains("hud: QUOTA: $100/300 |", t.After("hud", 1));
            Assert.Contains("hud: OVERTIME: $0 |", t.After("hud", 1));
            Assert.Contains("hud: QUOTA: $160/300 |", t.After("hud", 2));
            Assert.Contains("hud: QUOTA: $200/300 |", t.After("hud", 3));
            // After the sale the row stays at $200/300, so sold value is not counted twice.
            Assert.Contains("quota fulfilled: 200", t.After("sell"));
            Assert.Contains("hud: QUOTA: $200/300 |", t.After("hud", 4));
        }

        [Fact]
        public void WithoutAutoDisplayAScanShowsTheConfiguredRowsForEightSeconds()
        {
            using HostProcess game = new HostProcess();
            // The rows appear only after the scan and are gone by 8.5 s. 970,135 is the default
            // 960,130 moved by 10, 5.
            game.Config("[0 Shared Config All Mods]\nAutoDisplay = false\n[3 ShipLootCruiser General]\nColor Mode = Normal\n"
                + "[2 UiSellTracker]\nLabels = DUE, EXTRA\nQuota Color = #FF0000, #00FF00\nOffset = 10, 5\n");
            Transcript t = game.Run("land 71 Gordion", "hud", "scan", "hud", "wait 8.5", "hud");
            Assert.DoesNotContain("DUE", t.After("hud", 1));
            Assert.Contains("hud: DUE: $0/130 | text #FF0000 | line #00FF00 | at 970,135 |", t.After("hud", 2));
            Assert.Contains("hud: EXTRA: $0 |", t.After("hud", 2));
            Assert.DoesNotContain("DUE", t.After("hud", 3));
        }

        [Fact]
        public void OvertimePostsTheBonusOnlyAtTheCompany()
        {
            using HostProcess game = new HostProcess();
            // With nothing fulfilled against 500 there is no bonus. After the desk deposit the
            // result is posted to everyone, an extra argument is refused, and after leaving the
            // command is rejected.
            Transcript t = game.Run("land 71 Gordion", "quota 500 0 2", "chat /overtime",
                "quota 100 100 2", "scrap 150 outside", "desk 1", "chat /overtime", "chat /overtime 5",
                "leave", "chat /overtime");
            Assert.Contains("[chat, own] <color=#FFFF00>No overtime bonus.</color>", t.After("chat /overtime", 1));
            // (250 - 100) / 5 + 15 * 2
            Assert.Contains("[chat, everyone] <color=#FFFF00>Overtime Bonus: 60</color>", t.After("chat /overtime", 2));
            Assert.Contains("[chat, own] Invalid arguments. Usage: /overtime", t.After("chat /overtime 5"));
            Assert.Contains("[chat, own] This only works at the Company.", t.After("chat /overtime", 3));
        }

        [Theory]
        [InlineData(1000, 1000, 0, 1f, 2, 1000, 30)]       // at quota: only the day bonus
        [InlineData(990, 1000, 99, 0.5f, 2, 1039, 37)]     // 99 x 0.5 adds 49, not 50
        [InlineData(500, 1000, 0, 1f, 3, 500, 0)]          // below quota: no overtime
        [InlineData(1010, 1000, 0, 1f, -1, 1010, 0)]       // a negative day count is never below 0
        [InlineData(2000000000, 0, 0, 1f, 100000000, 2000000000, 536870911)]  // kept at the cap
        public void NumbersFollowTheGamesOvertimeRule(int fulfilled, int quota, int pending, float rate, int days, int shown, int overtime)
        {
            int s, o;
            // Shown is fulfilled plus pending × rate rounded down. In the second case 990 + 49 =
            // 1039 gives 39 / 5 = 7 plus 15 × 2 for 37, and in the fourth, 2 − 15 would be
            // negative and is held at 0.
            QuotaTracker.Numbers(fulfilled, quota, pending, rate, days, out s, out o);
            Assert.Equal(shown, s);
            Assert.Equal(overtime, o);
        }

        [Fact]
        public void RealDaysIsOneLessOnceTheDayHasEnded()
        {
            // With 0 the count stays 3, and at 0.5 it drops to 2.
            Assert.Equal(3, QuotaTracker.RealDays(3, 0f));
            Assert.Equal(2, QuotaTracker.RealDays(3, 0.5f));
        }
    }
}
