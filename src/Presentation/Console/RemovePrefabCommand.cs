/*
 * Takes a hand-added prefab name back off the ExtraPrefabs config list. Run resolves the typed
 * name, and only names in the extra set are removed. For any other name it explains whether it is
 * a built-in chest or simply unknown, and stops. The removal rewrites the config string through
 * PrefabNames.Remove. The prefab's saved adjustments stay stored, and only a hint to clear them is
 * printed. Options feeds console completion with the current extra names.
 */
using System.Collections.Generic;
using System.Linq;
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Snapping.Domain;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Infrastructure;
using KydlCore.Common;

namespace ChestSnapping.Presentation.Console
{
    // Removes a prefab that was added by hand (chestsnap_add or the ExtraPrefabs list).
    // Chests built into the mod are not listed, so for those the ExcludedPrefabs hint is shown.
    internal class RemovePrefabCommand : KyCommand
    {
        public override string Name { get { return "chestsnap_remove"; } }
        public override string Help { get { return "Removes a prefab you added with chestsnap_add (or typed into ExtraPrefabs). Usage: chestsnap_remove <prefab_name>"; } }

        public override void Run(string[] args)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"RemovePrefabCommand.Run(args={args})");

            if (args == null || args.Length < 1)
            {
                CommandUtil.Print("Usage: chestsnap_remove <prefab_name>");
                if (RuleLog.IsOn()) ModLog.Verbose($"RemovePrefabCommand.Run: returns - inputs (args={args})");
                return;
            }

            string name = CommandUtil.ResolvePrefabName(args[0]);
            // Membership is tested on the resolved name, not on the raw argument.
            if (!PrefabSets.ExtraSet.Contains(name))
            {
                if (PrefabSets.Included.Contains(name))
                    CommandUtil.Print("'" + name + "' is a built-in chest. To turn it off, put it in ExcludedPrefabs in the config.");
                else
                    CommandUtil.Print("'" + name + "' is not on the extra list.");
                if (RuleLog.IsOn()) ModLog.Verbose($"RemovePrefabCommand.Run: returns - inputs (args={args})");
                return;
            }

            // Assigning the config entry is this command's only state change; nothing is cleared
            // from SnapAdjustments.
            ModSettings.ExtraPrefabs.Value = PrefabNames.Remove(ModSettings.ExtraPrefabs.Value, name);

            CommandUtil.Print("Removed '" + name + "'. Existing chests update right away.");
            // Adjustments are looked up by the same name and are kept apart from the list, so they
            // outlive the removal until chestsnap_reset clears them.
            if (SnapAdjustments.Get(name) != null)
                CommandUtil.Print("Its saved adjustments are kept; clear them with: chestsnap_reset " + name);
        }

        public override List<string> Options()
        {
            // Sorted case-insensitively, so completion lists the names in a steady order however
            // they were cased in the config.
            List<string> result = PrefabSets.ExtraSet.OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList();
            if (RuleLog.IsOn()) ModLog.Verbose($"RemovePrefabCommand.CommandOptionList: {result.Count} extra prefab(s)");
            if (RuleLog.IsOn()) ModLog.Verbose($"RemovePrefabCommand.Options: returns {result}");
            return result;
        }
    }
}
