/*
 * Prints a diagnostic for one loaded prefab: where its snap points come from, its measured local
 * box, the saved shift and grow, and the final local position of each point. TryFindPrefab needs a
 * loaded world, because prefabs are looked up through ZNetScene.instance. After
 * ChestBounds.TryGetLocalBounds measures the box, ChestBounds.ComputePositions yields the
 * positions from SnapAdjustments.Active(name). The shift, grow and per-point tags come from the
 * saved record. A prefab without colliders or meshes stops after the source line.
 */
using System.Collections.Generic;
using ChestSnapping.Core;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Presentation.Console
{
    internal class InfoCommand : KyCommand
    {
        public override string Name { get { return "chestsnap_info"; } }
        public override string Help { get { return "Shows a chest's measured snap box, its adjustments and the final position of each snap point. Usage: chestsnap_info <prefab_name>"; } }

        public override void Run(string[] args)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose($"InfoCommand.Run(args={args})");

            GameObject prefab;
            if (!TryFindPrefab(args, out prefab))
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose($"InfoCommand.Run: returns - inputs (args={args})");
                return;
            }

            // prefab.name is used from here on, so the output shows the name the loaded prefab
            // carries.
            string name = prefab.name;
            // A null source is printed as none.
            CommandUtil.Print(name + "  -  snap points: " + (ChestIdentity.Source(prefab) ?? "none (not on the list)"));
            Bounds bounds;
            if (!ChestBounds.TryGetLocalBounds(prefab.transform, out bounds))
            {
                CommandUtil.Print("  No colliders or meshes found, so no snap points can be placed.");
                if (RuleLog.IsOn())
                    ModLog.Verbose($"InfoCommand.Run: returns - inputs (args={args})");
                return;
            }

            // Falls back to an empty record so the printing below needs no null checks on Shift,
            // Grow or Points.
            PrefabAdjust adj = SavedAdjustment(name);
            CommandUtil.Print("  Measured box: center " + CommandUtil.Fmt(bounds.center) + "  size " + CommandUtil.Fmt(bounds.size));
            CommandUtil.Print("  shift " + CommandUtil.Fmt(adj.Shift) + "   grow " + CommandUtil.Fmt(adj.Grow));
            CommandUtil.Print("  Local positions (after adjustments):");
            // Positions are computed from SnapAdjustments.Active(name), which is a separate lookup
            // from the Get used for the printed record.
            PrintPositions(ChestBounds.ComputePositions(bounds, SnapAdjustments.Active(name)), adj);
        }

        private static void PrintPositions(Vector3[] positions, PrefabAdjust adj)
        {
            // Each position i is labelled with SnapLayout.Points[i], so the order ComputePositions
            // returns has to match the layout order.
            for (int i = 0; i < positions.Length; i++)
            {
                string line = "  " + (i + 1).ToString() + "  " + SnapLayout.Points[i].EnglishName + "  " + CommandUtil.Fmt(positions[i]);
                Vector3 own;
                // Only points with a saved offset get the bracketed tag.
                if (adj.Points.TryGetValue(i, out own))
                    line += "   [point offset " + CommandUtil.Fmt(own) + "]";
                CommandUtil.Print(line);
            }
            if (RuleLog.IsOn())
                ModLog.Verbose($"InfoCommand.PrintPositions: printed {positions.Length} line(s)");
        }

        private static bool TryFindPrefab(string[] args, out GameObject prefab)
        {
            prefab = null;
            string error = null;
            // Checks run in order: arguments, then a loaded scene, then the prefab lookup, so the
            // first failing one is the message printed.
            if (args == null || args.Length < 1)
                error = "Usage: chestsnap_info <prefab_name>";
            else if (ZNetScene.instance == null)
                error = "Load into a world first (prefabs are not available in the main menu).";
            else
            {
                string name = CommandUtil.ResolvePrefabName(args[0]);
                prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                    error = "No prefab named '" + name + "' is loaded. Try chestsnap_list.";
            }
            if (error != null)
                CommandUtil.Print(error);
            bool result = error == null;
            if (RuleLog.IsOn())
                ModLog.Verbose($"InfoCommand.TryFindPrefab: returns {result} (prefab={prefab})");
            return result;
        }

        private static PrefabAdjust SavedAdjustment(string name)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("InfoCommand.SavedAdjustment(name=" + name + ")");
            // A chest never adjusted gets a fresh PrefabAdjust that is used only for printing and
            // is never passed to SnapAdjustments.
            PrefabAdjust result = SnapAdjustments.Get(name) ?? new PrefabAdjust();
            if (RuleLog.IsOn())
                ModLog.Verbose($"InfoCommand.SavedAdjustment - returns {result} (line 499)");
            return result;
        }

        public override List<string> Options()
        {
            List<string> list = CommandUtil.ContainerPrefabNames();
            if (RuleLog.IsOn())
                ModLog.Verbose($"InfoCommand.CommandOptionList: returns {list}");
            return list;
        }
    }
}
