/*
 * Widens the snap search distance when the ghost being placed is a chest. The new distance is the
 * larger of two values: the game's value, and the smaller of the SnapRange setting and 0.6 times
 * the chest's widest horizontal size. So the range is never narrowed. Example: game 0.5, SnapRange
 * 1.0, width 1.2 gives min(1.0, 0.72) = 0.72. SnapSize measures that width once per prefab name
 * and caches it.
 */
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Snapping.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Integrations.Harmony
{
    [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
    internal static class SnapRangePatch
    {
        internal static void Prefix(Transform ghost, ref float maxSnapDistance)
        {
            if (!ModSettings.PrefabsOn || ghost == null || !ChestIdentity.IsChest(ghost.gameObject))
            {
                if (RuleLog.IsOn())
                    ModLog.Every("SnapRangePatch.Prefix:28", RuleLog.StatusSeconds, $"{nameof(SnapRangePatch)}.{nameof(Prefix)}: returns - inputs (ghost={ghost}, " + $"maxSnapDistance={maxSnapDistance})");
                return;
            }
            float widened = Mathf.Max(maxSnapDistance, Mathf.Min(ModSettings.SnapRange.Value, SnapSize.Of(ghost.gameObject) * 0.6f));
            // Leaves the argument untouched when widening would not raise it, e.g. when the game's
            // value already exceeds SnapRange.
            if (widened <= maxSnapDistance)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("SnapRangePatch.Prefix:45", RuleLog.StatusSeconds, $"{nameof(SnapRangePatch)}.{nameof(Prefix)}: returns - inputs (ghost={ghost}, " + $"maxSnapDistance={maxSnapDistance})");
                return;
            }

            ModLog.Verbose("SnapRangePatch: " + ChestIdentity.GetPrefabName(ghost.gameObject) + " snap range " + maxSnapDistance.ToString() + " -> " + widened.ToString());
            maxSnapDistance = widened;
        }
    }

    internal static class SnapSize
    {
        /// <summary>
        /// Keyed by prefab name and never cleared here, so the first measured object of a prefab
        /// sets the value for all later ones.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> Cache = new System.Collections.Generic.Dictionary<string, float>();

        internal static float Of(GameObject go)
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(SnapSize) + "." + nameof(Of), RuleLog.StatusSeconds, $"{nameof(SnapSize)}.{nameof(Of)}(go={go})");

            string prefab = ChestIdentity.GetPrefabName(go);
            float result;
            if (Cache.TryGetValue(prefab, out result))
            {
                if (RuleLog.IsOn())
                    ModLog.Every("SnapSize.Of:73", RuleLog.StatusSeconds, $"{nameof(SnapSize)}.{nameof(Of)}: returns {result} (cached)");
                return result;
            }

            Bounds localBounds;
            // Without measurable bounds the size is float.MaxValue, so the Min in the prefix falls
            // back to SnapRange.
            result = ChestBounds.TryGetLocalBounds(go.transform, out localBounds) ? Mathf.Max(localBounds.size.x, localBounds.size.z) : float.MaxValue;
            Cache[prefab] = result;
            if (RuleLog.IsOn())
                ModLog.Every("SnapSize.Of:88", RuleLog.StatusSeconds, $"{nameof(SnapSize)}.{nameof(Of)}: returns {result}");
            return result;
        }
    }
}
