/*
 * Implements a console command that adds one prefab name to the extra-prefabs config value. Run
 * checks for a name, resolves it to the loaded prefab's casing and stops if the prefab is already
 * included. When a scene is loaded that lacks the prefab, it warns but continues. It then appends
 * the name with PrefabNames.Append. Options offers loaded container prefabs that are not yet
 * included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Domain;
using ChestSnapping.Features.Snapping.Infrastructure;
using KydlCore.Common;

namespace ChestSnapping.Presentation.Console
{
    // chestsnap_add <name> - add a container prefab to the snapping list (the extra prefabs setting).
    // Loaded chests are refreshed as soon as the value changes.
    internal class AddPrefabCommand : KyCommand
    {
        public override string Name => "chestsnap_add";
        public override string Help => "Adds a chest/container prefab to the snapping list (saved in the config). Usage: chestsnap_add <prefab_name>";

        public override void Run(string[] args)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("AddPrefabCommand.Run(args={0})", (object)args));
            }
            // Without a name, only the usage line prints.
            if (args == null || args.Length < 1)
            {
                CommandUtil.Print("Usage: chestsnap_add <prefab_name>   (see chestsnap_list)");
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose(string.Format("AddPrefabCommand.Run: returns - inputs (args={0})", (object)args));
                }
                return;
            }
            // Only the first word is used. Resolving makes the stored name match a loaded prefab's
            // casing when one exists.
            string name = CommandUtil.ResolvePrefabName(args[0]);
            if (PrefabSets.Included.Contains(name))
            {
                CommandUtil.Print("'" + name + "' already gets snap points.");
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose(string.Format("AddPrefabCommand.Run: returns - inputs (args={0})", (object)args));
                }
                return;
            }
            // Before a world is loaded there is no scene, so the name is stored as typed, trimmed,
            // without a warning.
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) == null)
            {
                CommandUtil.Print("Warning: no prefab named '" + name
                                  + "' is currently loaded. Adding it anyway (names are case-insensitive).");
            }
            // Writing the config entry's Value is the only state change Run makes; the printed
            // lines that follow are advice.
            ModSettings.ExtraPrefabs.Value = PrefabNames.Append(ModSettings.ExtraPrefabs.Value, name);
            CommandUtil.Print("Added '" + name + "'. Existing chests update right away.");
            CommandUtil.Print("Tune where the points sit with chestsnap_show on / chestsnap_grow / chestsnap_shift / chestsnap_point.");
        }

        public override System.Collections.Generic.List<string> Options()
        {
            // Starts from the same container list that chestsnap_list completes with and removes
            // names already in the included set.
            System.Collections.Generic.List<string> result = CommandUtil.ContainerPrefabNames()
                                                                        .Where(n => !PrefabSets.Included.Contains(n))
                                                                        .ToList();
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("AddPrefabCommand.CommandOptionList: " + result.Count + " container prefab(s) not snapped yet");
            }
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("AddPrefabCommand.Options: returns " + result);
            }
            return result;
        }
    }
}
