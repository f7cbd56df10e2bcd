// Stand-in for the ChatCommandAPI library: chat commands that register themselves when they are
// constructed, and the dispatch of a typed "/word args" chat line to the command named word.
using System;
using System.Collections.Generic;

namespace ChatCommandAPI
{
    // Holds the member named Command, which the class Command itself may not declare.
    public abstract class CommandBase
    {
        public virtual string Name { get { return GetType().Name; } }
        public virtual string Description { get { return string.Empty; } }
        public virtual string Command { get { return Name.ToLowerInvariant(); } }
        public virtual string[] Aliases { get { return new string[0]; } }
        public virtual string[] Syntax { get { return new string[0]; } }
    }

    public abstract class Command : CommandBase
    {
        private static readonly List<Command> Registered = new List<Command>();

        protected Command() { Registered.Add(this); }

        public abstract void Invoke(string args);

        // Stand-in only: what the chat does with a line the player typed. False when the line
        // names no command, so it goes to the chat as usual.
        public static bool Handle(string line)
        {
            if (string.IsNullOrEmpty(line) || line[0] != '/') return false;
            string body = line.Substring(1).Trim();
            int space = body.IndexOf(' ');
            string word = space < 0 ? body : body.Substring(0, space);
            string args = space < 0 ? string.Empty : body.Substring(space + 1);
            Command cmd = Registered.Find(c => string.Equals(c.Command, word, StringComparison.OrdinalIgnoreCase)
                || Array.Exists(c.Aliases, a => string.Equals(a, word, StringComparison.OrdinalIgnoreCase)));
            if (cmd == null) return false;
            try { cmd.Invoke(args); }
            catch (InvalidArgumentsException) { Own("Invalid arguments. Usage: " + cmd.Usage()); }
            catch (CommandException e) { Own(e.Message); }
            catch (Exception e) { Own("The command failed: " + e.Message); }
            return true;
        }

        private string Usage()
        {
            string[] forms = Syntax.Length == 0 ? new[] { string.Empty } : Syntax;
            return string.Join(", ", Array.ConvertAll(forms, f => ("/" + Command + " " + f).Trim()));
        }

        private static void Own(string text)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud != null) hud.AddChatMessage(text);
        }
    }

    public class InvalidArgumentsException : Exception { }

    public class CommandException : Exception
    {
        public CommandException(string message) : base(message) { }
    }
}
