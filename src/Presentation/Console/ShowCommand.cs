/*
 * Turns the snap-point markers on or off from the console. ParseToggle decides the wanted state:
 * with no argument it flips SnapMarkers.Enabled. Otherwise Word trims and lower-cases the first
 * argument and matches it against the on and off word lists. A word on neither list yields null,
 * which Run treats as bad input and answers with usage. Example: " True " becomes "true" and turns
 * the markers on.
 */
using System;
using System.Collections.Generic;
using ChestSnapping.Core;
using ChestSnapping.Features.Snapping.Infrastructure;
using KydlCore.Common;

namespace ChestSnapping.Presentation.Console
{
    internal class ShowCommand : KyCommand
    {
        public override string Name { get { return "chestsnap_show"; } }
        public override string Help { get { return "Shows/hides small spheres on all chest snap points (yellow = corners, cyan = face centers). Usage: chestsnap_show [on|off]"; } }

        public override void Run(string[] args)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose($"ShowCommand.Run(args={args})");

            bool? wanted = ParseToggle(args);
            if (wanted == null)
            {
                CommandUtil.Print("Usage: chestsnap_show [on|off]");
                if (RuleLog.IsOn())
                    ModLog.Verbose($"ShowCommand.Run: returns - inputs (args={args})");
                return;
            }

            bool on = wanted.Value;
            SnapMarkers.SetEnabled(on);
            CommandUtil.Print("Snap point markers " + (on ? "on" : "off") + ".");
        }

        /// <summary>
        /// Words are matched exactly after trimming and lower-casing, so "yes" or "enable" are not
        /// accepted.
        /// </summary>
        private static readonly string[] OnWords = new string[] { "on", "1", "true" };
        private static readonly string[] OffWords = new string[] { "off", "0", "false" };

        private static bool? ParseToggle(string[] args)
        {
            // With no argument the result is the opposite of the current state, so a bare command
            // toggles.
            bool? result = !SnapMarkers.Enabled;
            // Only the first argument is read; any others are ignored.
            if (args != null && args.Length >= 1)
                result = Word(args[0].Trim().ToLowerInvariant());
            if (RuleLog.IsOn())
                ModLog.Verbose("ShowCommand.ParseToggle: returns " + (result == null ? "null" : result.ToString()));
            return result;
        }

        private static bool? Word(string word)
        {
            // Stays null unless the word is found in one of the lists.
            bool? result = null;
            if (Array.IndexOf(OnWords, word) >= 0)
                result = true;
            else if (Array.IndexOf(OffWords, word) >= 0)
                result = false;
            if (RuleLog.IsOn())
                ModLog.Verbose("ShowCommand.Word: returns " + (result == null ? "null" : result.ToString()) + " for '" + word + "'");
            return result;
        }

        public override List<string> Options()
        {
            List<string> result = new List<string> { "on", "off" };
            if (RuleLog.IsOn())
                ModLog.Verbose($"ShowCommand.CommandOptionList: returns {result}");
            return result;
        }
    }
}
