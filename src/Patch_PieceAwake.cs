using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping
{
    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class PieceAwakePatch
    {
        /// <summary>
        /// Runs after Piece.Awake, so the piece's colliders and children exist. Apply catches
        /// everything, so piece setup is never aborted.
        /// </summary>
        private static void Postfix(Piece __instance)
        {
            ChestSnapPoints.Apply(__instance);
        }
    }

    /// <summary>
    /// When a chest snaps to another chest, turn the ghost to the target chest's own facing
    /// so the two line up flush.
    /// </summary>
    [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
    internal static class SnapAlignPatch
    {
        /// <summary>
        /// Harmony binds ghost and b by parameter name. They must keep matching the names in
        /// Player.FindClosestSnapPoints.
        /// </summary>
        private static void Postfix(bool __result, Transform ghost, Transform b)
        {
            if (!__result || !ModSettings.PrefabsOn || !ModSettings.AlignRotation.Value
                || ghost == null || b == null)
            {
                return;
            }

            // Only for chests/pots, both ghost and target.
            if (!ChestSnapPoints.IsChest(ghost.gameObject))
            {
                return;
            }

            // b is a snap point, so the target Piece is searched up its parents.
            Piece target = b.GetComponentInParent<Piece>();
            if (target == null || !ChestSnapPoints.IsChest(target.gameObject))
            {
                return;
            }

            float yaw = ghost.eulerAngles.y;
            float snapped = ChestAlignment.AlignedYaw(yaw, target.transform.eulerAngles.y);

            if (Mathf.Abs(ChestAlignment.Delta(snapped, yaw)) < 0.01f)
            {
                return;
            }

            // Only yaw is kept. Pitch and roll are set to zero.
            ghost.rotation = Quaternion.Euler(0f, snapped, 0f);
            KydlCore.Common.ModLog.Verbose("SnapAlignPatch: "
                + ChestSnapPoints.GetPrefabName(ghost.gameObject) + " snapped to "
                + ChestSnapPoints.GetPrefabName(target.gameObject)
                + ", yaw " + yaw.ToString("0.0") + " -> " + snapped.ToString("0.0"));
        }
    }

    /// <summary>
    /// The snap distance is fixed no matter how big the chest is. Widen it for chests, in
    /// proportion to their size and capped by the configured range.
    /// </summary>
    [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
    internal static class SnapRangePatch
    {
        /// <summary>
        /// Runs before the search, so the widened distance is the one used. Max keeps the range
        /// from ever shrinking. Example: original 0.5, SnapRange 2, size 4 gives max(0.5, min(2,
        /// 2.4)) = 2.
        /// </summary>
        private static void Prefix(Transform ghost, ref float maxSnapDistance)
        {
            if (!ModSettings.PrefabsOn || ghost == null || !ChestSnapPoints.IsChest(ghost.gameObject))
            {
                return;
            }

            float wanted = Mathf.Max(maxSnapDistance, Mathf.Min(ModSettings.SnapRange.Value, SnapSize.Of(ghost.gameObject) * 0.6f));
            if (wanted <= maxSnapDistance)
            {
                return;
            }

            KydlCore.Common.ModLog.Verbose("SnapRangePatch: " + ChestSnapPoints.GetPrefabName(ghost.gameObject)
                              + " snap range " + maxSnapDistance + " -> " + wanted);
            maxSnapDistance = wanted;
        }
    }
}
