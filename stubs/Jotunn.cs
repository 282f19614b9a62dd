// Small working replacement for the Jotunn modding library (not served by any registry): console
// commands that a typed line runs, a translation table, and the network-compatibility attribute.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _byLanguage = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (!_byLanguage.TryGetValue(language, out var table)) _byLanguage[language] = table = new Dictionary<string, string>();
            foreach (var pair in translations) table[pair.Key] = pair.Value;
        }

        internal bool TryTranslate(string language, string key, out string text)
        {
            text = null;
            return _byLanguage.TryGetValue(language, out var table) && table.TryGetValue(key, out text);
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        private readonly Dictionary<string, ConsoleCommand> _commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyList<ConsoleCommand> CustomCommands => _commands.Values.ToList();

        /// <summary>
        /// A command added under a name already taken replaces the earlier one in this stub, while
        /// Jotunn keeps the first and logs a warning.
        /// </summary>
        public void AddConsoleCommand(ConsoleCommand command) => _commands[command.Name] = command;

        // The game console's part: a typed line runs the command named by its first word.
        public bool Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !_commands.TryGetValue(words[0], out var command)) return false;
            command.Run(words.Skip(1).ToArray());
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => _localization;

        // The game's translation of a "$key" word; unknown keys come back unchanged.
        public string TryTranslate(string word) =>
            word.StartsWith("$") && _localization.TryTranslate("English", word.Substring(1), out var text) ? text : word;
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness)
        {
            EnforceModOnClients = level;
            EnforceSameVersion = strictness;
        }
    }
}
