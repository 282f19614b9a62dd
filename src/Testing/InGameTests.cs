/*
 * Self-checks that each return a one-line verdict starting with PASS, FAIL or SKIP. The startup
 * check needs only the bound settings. The two world checks need a loaded scene
 * (ZNetScene.instance) and return SKIP without one, so a run from the main menu reports no false
 * failures. Early SKIP returns are not logged; a verdict reached after the checks is written to
 * the verbose log before it is returned.
 */
using System.Linq;
using ChestSnapping.Configuration;
using ChestSnapping.Features.Snapping.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Testing
{
    /// <summary>
    /// The mod's built-in self-test battery: the Lab's Test button runs these,
    /// checking the mod's behaviour against the real game.
    /// </summary>
    internal static class InGameTests
    {
        /// <summary>Startup half: the mod's config reached the settings class.</summary>
        internal static string Startup_ConfigBound()
        {
            // Null entries mean binding never ran. Checking them first stops the DebugLog.Value
            // read below from throwing.
            if (ModSettings.EnableMod == null || ModSettings.DebugLog == null)
                return "FAIL: ModSettings.Bind did not run (EnableMod / DebugLog null)";
            string result = ModSettings.On
                ? "PASS: EnableMod on, snapping " + ModSettings.PrefabsOn + ", adjustments " + ModSettings.OffsetsOn + ", debug log " + ModSettings.DebugLog.Value
                : "SKIP: EnableMod is off in the config";
            ModLog.Verbose("InGameTests: Startup_ConfigBound -> " + result);
            return result;
        }

        /// <summary>Every default chest name resolves in the world.</summary>
        internal static string World_DefaultChestsExist()
        {
            if (ZNetScene.instance == null) return "SKIP: no world";
            // Gathers every default name the scene can't resolve, so one run lists all missing
            // prefabs instead of stopping at the first one.
            var missing = PrefabSets.DefaultPrefabs
                .Where(n => ZNetScene.instance.GetPrefab(n) == null)
                .ToList();
            string result = missing.Count == 0
                ? "PASS: all " + PrefabSets.DefaultPrefabs.Length + " built-in chest prefabs exist"
                : "FAIL: missing built-in chest prefab(s): " + string.Join(", ", missing.ToArray()) + " (update DefaultPrefabs)";
            ModLog.Verbose("InGameTests: World_DefaultChestsExist -> " + result);
            return result;
        }

        /// <summary>The wood chest yields a bounding box to place the snap points on.</summary>
        internal static string World_SnapPointsOnWoodChest()
        {
            if (ZNetScene.instance == null) return "SKIP: no world";
            if (!ModSettings.PrefabsOn) return "SKIP: snap points are switched off";
            var prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            if (prefab == null) return "SKIP: piece_chest_wood not loaded";
            // This proves only that the chest yields a box. The count shown is the length of
            // SnapLayout.Points, which is read without using the box.
            string result = ChestBounds.TryGetLocalBounds(prefab.transform, out var bounds)
                ? "PASS: wood chest box " + bounds.size + " has " + SnapLayout.Points.Length + " snap points to place"
                : "FAIL: no colliders or meshes on piece_chest_wood";
            ModLog.Verbose("InGameTests: World_SnapPointsOnWoodChest -> " + result);
            return result;
        }
    }
}
