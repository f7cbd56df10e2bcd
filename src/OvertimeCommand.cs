/*
 * Overtime posts the overtime bonus to chat on request. Invoke refuses any argument text, then
 * calls Run, which returns null on success or a message that Invoke raises as a CommandException.
 */
using System;
using ChatCommandAPI;

namespace UltimateScan
{
    // Posts the overtime bonus to everyone's chat, on demand.
    internal sealed class OvertimeCommand : Command
    {
        public override string Name { get { return "Overtime"; } }
        public override string Description { get { return "At the Company: posts the overtime bonus to everyone's chat."; } }
        public override string Command { get { return "overtime"; } }
        public override string[] Aliases { get { return new string[0]; } }

        public override void Invoke(string args)
        {
            if (!string.IsNullOrEmpty((args ?? string.Empty).Trim())) { throw new InvalidArgumentsException(); }
            string problem = Run();
            if (problem != null) { throw new CommandException(problem); }
        }

        // Returns null when it worked, otherwise what to tell the player.
        public static string Run()
        {
            // InOrbit reads true when no round object can be found, so this refuses while the
            // round is not readable.
            if (Game.InOrbit() || !Game.AtCompany()) { return "This only works at the Company."; }
            int bonus = QuotaTracker.OvertimeNow();
            if (bonus < 0) { return "Could not read the quota. Try again in a moment."; }
            // Only zero reaches here after the negative check, and it is reported through Notice
            // without calling Send.
            if (bonus <= 0) { AutoScan.Notice("No overtime bonus."); return null; }
            return AutoScan.Send("Overtime Bonus: " + bonus) ? null : "The message could not be sent.";
        }
    }
}
