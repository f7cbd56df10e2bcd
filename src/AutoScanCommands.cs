/*
 * Two chat commands, autoscan and finalscan, share one parser that turns the argument text into a
 * cruiser flag and an optional on/off choice, then hand that to AutoScan and show its reply
 * through AutoScan.Notice. want stays null when no on or off is given. Bad input throws
 * InvalidArgumentsException inside the parser, before AutoScan is called.
 */
using System;
using ChatCommandAPI;

namespace UltimateScan
{
    // /autoscan [-c] [on|off]. -c means the Cruiser scan, without -c means the ordinary ship scan.
    internal sealed class AutoScanCommand : Command
    {
        public override string Name { get { return "AutoScan"; } }
        public override string Description { get { return "Scheduled in/out scan on or off for this game (Interval Scan in the config). Add -c for the Cruiser scan (Cruiser Interval Scan). Settings file is not changed."; } }
        public override string Command { get { return "autoscan"; } }
        public override string[] Aliases { get { return new string[0]; } }
        public override string[] Syntax { get { return new[] { string.Empty, "on", "off", "-c", "-c on", "-c off" }; } }
        public override void Invoke(string args)
        {
            bool cruiser;
            bool? want;
            // Parse throws on malformed input before SetSession runs, so a bad command changes no
            // setting.
            ScanArgs.Parse(args, out cruiser, out want);
            AutoScan.Notice(AutoScan.SetSession(cruiser, want));
        }
    }

    internal static class ScanArgs
    // Shared by /autoscan and /finalscan. Tokens: optional -c, then optional on | off.
    {
        public static void Parse(string args, out bool cruiser, out bool? want)
        {
            // Case and extra spaces are ignored: " -C  On " becomes ["-c","on"], giving cruiser
            // true, n 1 and want true.
            string[] p = (args ?? string.Empty).Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // -c is only recognised as the first token, so "on -c" has two tokens with n 0 and is
            // rejected.
            cruiser = p.Length > 0 && p[0] == "-c";
            int n = cruiser ? 1 : 0;
            want = null;
            // At most one token may follow the optional -c, so "on off" or "-c on x" throw.
            if (p.Length > n + 1) { throw new InvalidArgumentsException(); }
            if (p.Length == n + 1)
            {
                if (p[n] == "on") { want = true; }
                else if (p[n] == "off") { want = false; }
                else { throw new InvalidArgumentsException(); }
            }
        }
    }

    internal sealed class FinalScanCommand : Command
    {
        public override string Name { get { return "FinalScan"; } }
        public override string Description { get { return "Turns the final stats (sent to chat when the ship starts leaving) off or on for this game. Settings file is not changed."; } }
        public override string Command { get { return "finalscan"; } }
        public override string[] Aliases { get { return new string[0]; } }
        public override string[] Syntax { get { return new[] { string.Empty, "on", "off" }; } }
        public override void Invoke(string args)
        {
            bool cruiser;
            bool? want;
            ScanArgs.Parse(args, out cruiser, out want);
            // finalscan has no Cruiser variant, so a parsed -c is refused here rather than in the
            // shared parser.
            if (cruiser) { throw new InvalidArgumentsException(); }
            AutoScan.Notice(AutoScan.SetFinal(want));
        }
    }
}
