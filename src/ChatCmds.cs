/*
 * Adds the / chat commands: ScanCommand turns its argument into a mode for AutoScan.RunCommand and
 * sends any error back to the player.
 */
using System;

namespace UltimateScan;

/// <summary>
/// Player chat commands (/ prefix in the game's own chat), registered through
/// ChatCommandAPI.
/// </summary>
internal static class ChatCmds
{
    public static void Register()
    {
        // The created command objects are not kept here.
        new ScanCommand();
        new OvertimeCommand();
        new AutoScanCommand();
        new FinalScanCommand();
    }
}

internal sealed class ScanCommand : ChatCommandAPI.Command
{
    public override string Name { get { return "Scan"; } }
    public override string Description { get { return "Posts the scrap count to everyone's chat: inside / outside the facility. Add -c for the Cruiser report."; } }
    public override string Command { get { return "scan"; } }
    public override string[] Aliases { get { return new string[0]; } }
    public override string[] Syntax { get { return new[] { string.Empty, "-c" }; } }

    public override void Invoke(string args)
    {
        string what = (args ?? string.Empty).Trim().ToLowerInvariant();
        // Empty means the facility scan and "-c" (any case) the Cruiser report; anything else,
        // such as "-x" or "-c 2", is rejected as invalid arguments.
        string mode = what.Length == 0 ? "scan" : (what == "-c" ? "cruiser" : null);
        if (mode == null) throw new ChatCommandAPI.InvalidArgumentsException();
        string err = AutoScan.RunCommand(mode);
        // An unavailable Cruiser report appears as a plain notice in this player's chat instead of
        // a command error.
        if (err == AutoScan.CruiserUnavailable) { AutoScan.Notice(err); return; }
        if (err != null) throw new ChatCommandAPI.CommandException(err);
    }
}
