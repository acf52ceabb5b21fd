// Stand-in of the game: chat commands, their argument parsers and privileges, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Vintagestory.API.Common
{
    public static class Privilege
    {
        public static string controlserver = "controlserver";
    }

    public enum EnumCommandStatus { Success, Error, NoSuchCommand }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;
        public string ErrorCode;

        public static TextCommandResult Success(string message = "")
            => new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message };

        public static TextCommandResult Error(string message, string errorCode = "")
            => new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message, ErrorCode = errorCode };
    }

    public class Caller
    {
        public IPlayer Player;
        public string[] CallerPrivileges;
        public int FromChatGroupId;

        public bool HasPrivilege(string privilege)
            => CallerPrivileges != null && (CallerPrivileges.Contains(privilege) || CallerPrivileges.Contains("*"));
    }

    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public List<object> Parsers = new List<object>();
        public object this[int index] => Parsers[index];
    }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public interface ICommandArgumentParser
    {
        string ArgName { get; }
        bool IsMandatoryArg { get; }
        object DefaultValue { get; }
        /// <summary>Returns null when the word is accepted, else the error text.</summary>
        string TryParse(string word, out object value);
    }

    internal class ArgParser : ICommandArgumentParser
    {
        public string ArgName { get; set; }
        public bool IsMandatoryArg { get; set; }
        public object DefaultValue { get; set; }
        public Func<string, (bool ok, object value)> Parse;
        public string Expected;

        public string TryParse(string word, out object value)
        {
            var (ok, v) = Parse(word);
            value = v;
            return ok ? null : $"Invalid value '{word}' for argument {ArgName}, expected {Expected}";
        }
    }

    public class CommandArgumentParsers
    {
        public ICommandArgumentParser OptionalInt(string argName, int defaultValue = 0) => new ArgParser
        {
            ArgName = argName, DefaultValue = defaultValue, Expected = "an integer",
            Parse = w => int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? (true, n) : (false, null)
        };

        public ICommandArgumentParser OptionalBool(string argName, string trueAlias = "on") => new ArgParser
        {
            ArgName = argName, DefaultValue = false, Expected = $"true|false|{trueAlias}|off",
            Parse = w =>
            {
                string s = w.ToLowerInvariant();
                if (s == trueAlias || s == "true" || s == "on" || s == "1" || s == "yes") return (true, true);
                if (s == "false" || s == "off" || s == "0" || s == "no") return (true, false);
                return (false, null);
            }
        };

        public ICommandArgumentParser Word(string argName) => new ArgParser
        {
            ArgName = argName, IsMandatoryArg = true, Expected = "a word", Parse = w => (true, w)
        };

        public ICommandArgumentParser Word(string argName, string[] wordSuggestions) => new ArgParser
        {
            ArgName = argName, IsMandatoryArg = true, Expected = "one of " + string.Join(", ", wordSuggestions),
            Parse = w => wordSuggestions.Contains(w) ? (true, w) : (false, null)
        };
    }

    public interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand HandleWith(OnCommandDelegate handler);
        IChatCommand BeginSubCommand(string name);
        IChatCommand EndSubCommand();
    }

    public interface IChatCommandApi
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand Create(string commandName);
    }

    public class ChatCommand : IChatCommand
    {
        public string Name { get; }
        public string Description { get; private set; }
        public string Privilege;
        public bool PlayerRequired;
        public ICommandArgumentParser[] Args = Array.Empty<ICommandArgumentParser>();
        public OnCommandDelegate Handler;
        public readonly ChatCommand Parent;
        public readonly Dictionary<string, ChatCommand> Subcommands = new Dictionary<string, ChatCommand>();

        public ChatCommand(string name, ChatCommand parent) { Name = name; Parent = parent; }

        public IChatCommand WithDescription(string description) { Description = description; return this; }
        public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
        public IChatCommand RequiresPlayer() { PlayerRequired = true; return this; }
        public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { Args = parsers ?? Array.Empty<ICommandArgumentParser>(); return this; }
        public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }

        public IChatCommand BeginSubCommand(string name)
        {
            var sub = new ChatCommand(name, this);
            Subcommands[name] = sub;
            return sub;
        }

        public IChatCommand EndSubCommand() => Parent ?? this;

        internal TextCommandResult Execute(Queue<string> words, TextCommandCallingArgs args)
        {
            if (Privilege != null && !args.Caller.HasPrivilege(Privilege))
                return TextCommandResult.Error($"You do not have the privilege '{Privilege}' to run this command", "noprivilege");
            if (PlayerRequired && args.Caller.Player == null)
                return TextCommandResult.Error("This command can only be run by a player", "requiresplayer");

            if (Subcommands.Count > 0 && Handler == null)
            {
                string choices = string.Join(", ", Subcommands.Keys);
                if (words.Count == 0) return TextCommandResult.Error($"Missing subcommand for {Name}. Choose one of: {choices}", "missingsubcommand");
                string w = words.Dequeue();
                if (!Subcommands.TryGetValue(w, out var sub))
                    return TextCommandResult.Error($"Unknown subcommand '{w}' for {Name}. Choose one of: {choices}", "unknownsubcommand");
                return sub.Execute(words, args);
            }

            foreach (var p in Args)
            {
                if (words.Count == 0)
                {
                    if (p.IsMandatoryArg) return TextCommandResult.Error($"Missing argument {p.ArgName}", "missingarg");
                    args.Parsers.Add(p.DefaultValue);
                    continue;
                }
                string err = p.TryParse(words.Dequeue(), out var value);
                if (err != null) return TextCommandResult.Error(err, "invalidargs");
                args.Parsers.Add(value);
            }
            if (Handler == null) return TextCommandResult.Error($"Command {Name} has no handler", "nohandler");
            return Handler(args);
        }
    }

    public class ChatCommandApi : IChatCommandApi
    {
        private readonly Dictionary<string, ChatCommand> commands = new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);
        public CommandArgumentParsers Parsers { get; } = new CommandArgumentParsers();

        public IChatCommand Create(string commandName)
        {
            var cmd = new ChatCommand(commandName, null);
            commands[commandName] = cmd;
            return cmd;
        }

        public TextCommandResult Execute(string lineWithoutPrefix, Caller caller)
        {
            var words = new Queue<string>((lineWithoutPrefix ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            if (words.Count == 0) return new TextCommandResult { Status = EnumCommandStatus.NoSuchCommand, StatusMessage = "No command given" };
            string name = words.Dequeue();
            if (!commands.TryGetValue(name, out var cmd))
                return new TextCommandResult { Status = EnumCommandStatus.NoSuchCommand, StatusMessage = $"No such command: {name}" };
            var args = new TextCommandCallingArgs { Caller = caller ?? new Caller() };
            return cmd.Execute(words, args);
        }
    }
}
