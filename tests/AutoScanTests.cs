/*
 * Exercises the scheduled and final chat scans in two ways. Whole play sessions are scripted
 * through HostProcess, and the resulting Transcript is searched for the chat lines after a given
 * command, with the number telling repeated commands apart. AutoScan's static helpers for schedule
 * parsing, crossing counts and per-game toggles are also called directly; the toggle test resets
 * that static state before and after.
 */
using System;
using System.Collections.Generic;
using UltimateScan;
using Xunit;

namespace UltimateScanner.Tests
{
    /// <summary>
    /// xUnit runs the tests of one named collection one after another, never in parallel with each
    /// other, so AutoScan's static fields are not changed under a running test.
    /// </summary>
    [Collection("static state")]
    public class AutoScanTests
    {
        [Fact]
        public void AutoScanPostsAtEachScheduledHourTheClockCrosses()
        {
            using HostProcess game = new HostProcess();
            // With the day-start scan off, every In/Out post in this run comes from the hourly
            // schedule.
            game.Config("[AutoTerminalScan]\nAutoTerminalScanDayStart = false\n");
            Transcript t = game.Run("land 41 Experimentation", "scrap 50 inside", "scrap 30 outside", "chat /autoscan on",
                "time 7:00 am", "time 7:30 am", "cruiser", "scrap 7 cruiser", "chat /autoscan -c on", "time 9:00 am",
                "chat /autoscan off", "time 10:00 am", "chat /autoscan maybe", "client", "chat /autoscan -c off", "chat /autoscan on", "time 11:00 am");
            Assert.Contains("AutoScan on: every hour.</color>", t.After("chat /autoscan on", 1));
            Assert.Contains("[chat, everyone] <color=#FFFF00>In/Out:1/1 Value:50/30</color>", t.After("time 7:00 am"));
            Assert.DoesNotContain("[chat", t.After("time 7:30 am"));
            Assert.Contains("AutoScan (Cruiser) on: every hour.</color>", t.After("chat /autoscan -c on"));
            Assert.Contains("In/Out:1/1 Value:50/30</color>", t.After("time 9:00 am"));
            // 7 of 87 in value and 1 of 3 items: the Cruiser's 7 against all the day's scrap, 50 +
            // 30 + 7, while the In/Out line still shows only 50/30.
            Assert.Contains("Cruiser:7/87 Count:1/3</color>", t.After("time 9:00 am"));
            Assert.Contains("AutoScan off.</color>", t.After("chat /autoscan off"));
            Assert.DoesNotContain("In/Out", t.After("time 10:00 am"));
            // Turning the plain AutoScan off leaves the Cruiser one posting.
            Assert.Contains("Cruiser:7/87 Count:1/3</color>", t.After("time 10:00 am"));
            Assert.Contains("Invalid arguments. Usage: /autoscan, /autoscan on, /autoscan off, /autoscan -c, /autoscan -c on, /autoscan -c off", t.After("chat /autoscan maybe"));
            Assert.Contains("AutoScan on (your own chat only): every hour.</color>", t.After("chat /autoscan on", 2));
            // After the switch to a client the post goes to the player's own chat; the pattern
            // accepts either 00 or 01 as the colour's last byte.
            Assert.Matches(@"\[chat, own\] <color=#FFFF0[01]>In/Out:1/1 Value:50/30</color>", t.After("time 11:00 am"));
        }

        [Fact]
        public void DayStartScanGoesToEveryoneFromTheHostAndToTheClientsOwnChat()
        {
            using HostProcess game = new HostProcess();
            Transcript t = game.Run("land 41 Experimentation", "scrap 50 inside", "scrap 30 outside", "wait 3.5",
                "leave", "client", "land 41 Experimentation", "scrap 20 outside", "wait 6.5");
            Assert.Contains("[chat, everyone] <color=#FFFF00>In/Out:1/1 Value:50/30</color>", t.After("wait 3.5"));
            Assert.Matches(@"\[chat, own\] <color=#FFFF0[01]>In/Out:0/1 Value:0/20</color>", t.After("wait 6.5"));
        }

        [Fact]
        public void FinalScanReportsWhatWasCollectedOfTheDaysScrapWhenLeaving()
        {
            using HostProcess game = new HostProcess();
            // Of the day's three pieces, 50 + 30 + 7 = 87, only 30 + 7 makes 37, so the 7 in the
            // magneted Cruiser counts as collected along with the 30.
            Transcript t = game.Run("scrap 40 ship", "land 41 Experimentation", "cruiser magneted", "scrap 50 inside", "scrap 30 outside",
                "scrap 7 cruiser", "move 3 ship", "leave", "chat /finalscan off", "land 41 Experimentation", "scrap 5 ship", "leave",
                "chat /finalscan -c");
            // The 40 already in the ship at landing is not the day's scrap.
            Assert.Contains("[chat, everyone] <color=#FFFF00><nobr>Collected: 2/3</nobr> <nobr>Value: 37/87</nobr></color>", t.After("leave", 1));
            Assert.Contains("FinalScan off.</color>", t.After("chat /finalscan off"));
            Assert.DoesNotContain("Collected", t.After("leave", 2));
            // FinalScan has no Cruiser variant, so -c is rejected.
            Assert.Contains("Invalid arguments. Usage: /finalscan, /finalscan on, /finalscan off", t.After("chat /finalscan -c"));
        }

        [Fact]
        public void ParseScheduleReadsClockTimesAndHourSteps()
        {
            List<float> times = new List<float>(), steps = new List<float>();
            List<string> bad = new List<string>();
            // Clock times become minutes after midnight: 8:30pm = 20.5 × 60 = 1230. 12am is read
            // as 1440 and 2AM as 1560, past 24:00 rather than near 0. A bare number is an hour
            // step, except 0, which is rejected like x. Empty entries are skipped and input order
            // is kept.
            AutoScan.ParseSchedule("8:30pm, 21:00, 2, 12am, 2AM, 12pm, 0, x,,", times, steps, bad);
            Assert.Equal(new[] { 1230f, 1260f, 1440f, 1560f, 720f }, times);
            Assert.Equal(new[] { 2f }, steps);
            Assert.Equal(new[] { "0", "x" }, bad);
        }

        [Fact]
        public void CrossedCountsEachPointPassedOnce()
        {
            List<float> times = new List<float> { 1230f }, none = new List<float>(), steps = new List<float> { 2f };
            // Each call counts the points after its first bound up to and including its second.
            // The 8:30pm time falls in 860–870 but not 870–900, and the 2-hour step in 110–125 but
            // not 125–230. 830–870 holds one step and the time, giving 2.
            Assert.Equal(1, AutoScan.Crossed(times, none, 860f, 870f));   // up to 8:30pm
            Assert.Equal(0, AutoScan.Crossed(times, none, 870f, 900f));   // already past
            Assert.Equal(1, AutoScan.Crossed(none, steps, 110f, 125f));
            Assert.Equal(0, AutoScan.Crossed(none, steps, 125f, 230f));
            Assert.Equal(2, AutoScan.Crossed(times, steps, 830f, 870f));
        }

        [Fact]
        public void SessionTogglesFlipTheConfigValueForThisGameOnly()
        {
            AutoScan.ResetForTests();
            try
            {
                // With ChatAutoScan false the toggle reports own-chat-only posting, and each
                // SetSession(null) flips it, on then off.
                AutoScan.ChatAutoScan = false;
                AutoScan.IntervalScan = "2";
                Assert.Equal("AutoScan on (your own chat only): every 2 hours.", AutoScan.SetSession(null));
                Assert.Equal("AutoScan off.", AutoScan.SetSession(null));
                AutoScan.CruiserIntervalScan = " ";
                // A blank Cruiser interval still turns the Cruiser scan on, with a warning.
                Assert.Equal("AutoScan (Cruiser) on, but Cruiser Interval Scan in the config is empty.", AutoScan.SetSession(true, null));
                Assert.True(AutoScan.CruiserOn);
                Assert.Equal("FinalScan off.", AutoScan.SetFinal(null));
                Assert.False(AutoScan.FinalScanOn);
                // EndSession drops the session flips: FinalScan is on again and the Cruiser scan
                // off.
                AutoScan.EndSession();
                Assert.True(AutoScan.FinalScanOn);
                Assert.False(AutoScan.CruiserOn);
            }
            finally { AutoScan.ResetForTests(); }
        }
    }
}
