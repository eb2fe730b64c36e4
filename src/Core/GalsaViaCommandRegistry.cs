/*
 * Defines slash commands with aliases, parses input of the form /name args or ./name args, and
 * dispatches it to the first registered command whose name or alias matches, ignoring case. Names
 * are normalized by trimming, stripping leading slashes and lowercasing, so registration, lookup
 * and suggestion all compare the same form. Register rejects a new command whose name equals an
 * existing command's name or alias. Suggest lists visible commands whose name or alias starts with
 * the typed prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>Generic command contract consumed by the GalsaVia composer.</summary>
    internal sealed class GalsaViaCommand
    {
        public GalsaViaCommand(string name, string description, IEnumerable<string> aliases,
            Func<GalsaViaCommandContext, GalsaViaCommandResult> handler, bool isHidden = false)
        {
            Name = NormalizeName(name);
            Description = description ?? string.Empty;
            // Aliases that normalize to empty are dropped and case-only duplicates collapse to
            // one; an alias equal to the name is kept.
            Aliases = (aliases ?? Enumerable.Empty<string>())
                .Select(NormalizeName)
                .Where(alias => alias.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A null handler fails at construction rather than when the command is run.
            Handler = handler ?? throw new ArgumentNullException(nameof(handler));
            IsHidden = isHidden;
        }

        public string Name { get; }
        public string Description { get; }
        public IReadOnlyList<string> Aliases { get; }
        public Func<GalsaViaCommandContext, GalsaViaCommandResult> Handler { get; }
        public bool IsHidden { get; }

        public bool Matches(string commandName)
        {
            string normalized = NormalizeName(commandName);
            return string.Equals(Name, normalized, StringComparison.OrdinalIgnoreCase) ||
                Aliases.Any(alias => string.Equals(alias, normalized, StringComparison.OrdinalIgnoreCase));
        }

        public bool CouldMatch(string commandPrefix)
        {
            string normalized = NormalizeName(commandPrefix);
            return Name.StartsWith(normalized, StringComparison.OrdinalIgnoreCase) ||
                Aliases.Any(alias => alias.StartsWith(normalized, StringComparison.OrdinalIgnoreCase));
        }

        private static string NormalizeName(string value)
        {
            // Example: " /Ban " becomes "ban"; TrimStart removes every leading slash, so "//ban"
            // also becomes "ban".
            return (value ?? string.Empty).Trim().TrimStart('/').ToLowerInvariant();
        }
    }

    internal sealed class GalsaViaCommandContext
    {
        public GalsaViaCommandContext(string rawInput, string commandName, string arguments)
        {
            RawInput = rawInput ?? string.Empty;
            CommandName = commandName ?? string.Empty;
            Arguments = arguments ?? string.Empty;
            // Tokens split on spaces only, with empty entries removed, so tabs stay inside a
            // token.
            Tokens = Arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string RawInput { get; }
        public string CommandName { get; }
        public string Arguments { get; }
        public IReadOnlyList<string> Tokens { get; }
    }

    internal sealed class GalsaViaCommandResult
    {
        private GalsaViaCommandResult(bool handled, IEnumerable<string> messages)
        {
            Handled = handled;
            // Blank and whitespace-only messages are dropped, so a handled result may carry no
            // messages at all.
            Messages = (messages ?? Enumerable.Empty<string>())
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .ToArray();
        }

        public bool Handled { get; }
        public IReadOnlyList<string> Messages { get; }

        public static GalsaViaCommandResult Unhandled()
        {
            return new GalsaViaCommandResult(false, Array.Empty<string>());
        }

        public static GalsaViaCommandResult HandledWithMessages(params string[] messages)
        {
            return new GalsaViaCommandResult(true, messages);
        }
    }

    /// <summary>Ordered command lookup and slash-prefixed suggestion query.</summary>
    internal sealed class GalsaViaCommandRegistry
    {
        private readonly List<GalsaViaCommand> _commands = new List<GalsaViaCommand>();

        public IReadOnlyList<GalsaViaCommand> Commands => _commands;

        public void Register(GalsaViaCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // Only the new command's name is checked against existing names and aliases; its own
            // aliases are not checked.
            if (_commands.Any(existing => existing.Matches(command.Name)))
            {
                throw new InvalidOperationException("GalsaVia command already registered: /" + command.Name);
            }

            _commands.Add(command);
        }

        public GalsaViaCommandResult TryExecute(string input)
        {
            string commandName;
            string arguments;
            if (!TryParse(input, out commandName, out arguments))
            {
                return GalsaViaCommandResult.Unhandled();
            }

            // Registration order decides which command wins when more than one matches.
            GalsaViaCommand command = _commands.FirstOrDefault(candidate => candidate.Matches(commandName));
            if (command == null)
            {
                return GalsaViaCommandResult.Unhandled();
            }

            // The handler receives the untrimmed raw input, and any exception it throws propagates
            // to the caller.
            return command.Handler(new GalsaViaCommandContext(input, commandName, arguments));
        }

        public IReadOnlyList<string> Suggest(string input, int maxResults, Func<GalsaViaCommand, bool> include = null)
        {
            if (maxResults < 1)
            {
                return Array.Empty<string>();
            }

            // Only leading whitespace is removed here, so a trailing space after the name still
            // yields the bare name as the prefix.
            string trimmed = input?.TrimStart() ?? string.Empty;
            if (!trimmed.StartsWith("/", StringComparison.Ordinal) && !trimmed.StartsWith("./", StringComparison.Ordinal))
            {
                return Array.Empty<string>();
            }

            // Example: "/ba x" gives the prefix "ba", which matches commands whose name or alias
            // starts with "ba"; a bare "/" gives an empty prefix that matches every visible
            // command.
            string prefix = TrimCommandPrefix(trimmed).Split(new[] { ' ' }, 2)[0];
            // Results are sorted by name ignoring case and show the name with its description, not
            // the alias that matched.
            return _commands
                .Where(command => !command.IsHidden && (include == null || include(command)) && command.CouldMatch(prefix))
                .OrderBy(command => command.Name, StringComparer.OrdinalIgnoreCase)
                .Take(maxResults)
                .Select(command => "/" + command.Name + " - " + command.Description)
                .ToArray();
        }

        internal static bool TryParse(string input, out string commandName, out string arguments)
        {
            commandName = string.Empty;
            arguments = string.Empty;

            string trimmed = (input ?? string.Empty).Trim();
            // A lone slash or dot-slash is rejected, so an empty command name never reaches
            // lookup.
            if ((!trimmed.StartsWith("/", StringComparison.Ordinal) && !trimmed.StartsWith("./", StringComparison.Ordinal)) || trimmed == "/" || trimmed == "./")
            {
                return false;
            }

            string withoutPrefix = TrimCommandPrefix(trimmed);

            int separator = withoutPrefix.IndexOf(' ');
            if (separator < 0)
            {
                commandName = withoutPrefix;
                return true;
            }

            commandName = withoutPrefix.Substring(0, separator);
            // Arguments are trimmed, so "/ban   bob " gives the name "ban" and the arguments
            // "bob".
            arguments = withoutPrefix.Substring(separator + 1).Trim();
            // A space right after the prefix, as in "/ x", leaves an empty name and fails the
            // parse.
            return commandName.Length > 0;
        }

        private static string TrimCommandPrefix(string input)
        {
            return input.StartsWith("./", StringComparison.Ordinal) ? input.Substring(2) : input.Substring(1);
        }
    }
}
