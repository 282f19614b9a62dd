/*
 * Runs in-game checks that each return a string starting with PASS, FAIL or SKIP and also write it
 * to the verbose log. They check that the config was bound, that every built-in chest prefab is
 * loaded, and that the wood chest can be measured for snap points. Checks that need a world or
 * enabled settings report SKIP rather than FAIL when those are absent.
 */
using ChestSnapping;
using KydlCore.Common;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChestSnapping.Testing
{
    internal static class InGameTests
    {
        private static string Startup_ConfigBound()
        {
            // The check is "did Bind run", not "is the setting on". On/off is reported for
            // information, never as a failure.
            if (ModSettings.EnableMod == null || ModSettings.DebugLog == null)
            {
                // Both entries are checked because either one being null shows Bind never ran.
                return "FAIL: ModSettings.Bind did not run (EnableMod / DebugLog null)";
            }
            string why = ModSettings.On
                ? "PASS: EnableMod on, snapping " + ModSettings.PrefabsOn + ", adjustments " + ModSettings.OffsetsOn + ", debug log " + ModSettings.DebugLog.Value
                : "SKIP: EnableMod is off in the config";
            ModLog.Verbose("InGameTests: Startup_ConfigBound -> " + why);
            return why;
        }

        private static string World_DefaultChestsExist()
        {
            if (ZNetScene.instance == null)
            {
                return "SKIP: no world";
            }
            // Collects every default chest name for which the scene has no prefab.
            List<string> missing = PrefabSets.DefaultPrefabs
                .Where(n => ZNetScene.instance.GetPrefab(n) == null)
                .ToList();
            // The failure lists each missing name, so one run shows all of them.
            string why = missing.Count == 0
                ? "PASS: all " + PrefabSets.DefaultPrefabs.Length + " built-in chest prefabs exist"
                : "FAIL: missing built-in chest prefab(s): " + string.Join(", ", missing.ToArray()) + " (update DefaultPrefabs)";
            ModLog.Verbose("InGameTests: World_DefaultChestsExist -> " + why);
            return why;
        }

        private static string World_SnapPointsOnWoodChest()
        {
            if (ZNetScene.instance == null)
            {
                return "SKIP: no world";
            }
            // With snapping off, the wood chest result would say nothing about snapping, so the
            // check is skipped.
            if (!ModSettings.PrefabsOn)
            {
                return "SKIP: snap points are switched off";
            }
            GameObject chest = ZNetScene.instance.GetPrefab("piece_chest_wood");
            if (chest == null)
            {
                return "SKIP: piece_chest_wood not loaded";
            }
            // PASS means the box could be measured. The point count printed is the length of the
            // layout, not points actually placed on the chest.
            string why = ChestSnapPoints.TryGetLocalBounds(chest.transform, out Bounds box)
                ? "PASS: wood chest box " + box.size + " has " + SnapLayout.Points.Length + " snap points to place"
                : "FAIL: no colliders or meshes on piece_chest_wood";
            ModLog.Verbose("InGameTests: World_SnapPointsOnWoodChest -> " + why);
            return why;
        }
    }
}
