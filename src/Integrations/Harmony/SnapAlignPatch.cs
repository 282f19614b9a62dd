/*
 * Postfix that runs after the game picks snap points for a build ghost. Eligible requires a
 * successful snap, the prefab feature and the AlignRotation setting both on, and both transforms
 * present. TryFindTarget then requires the ghost to be a chest and the piece owning b to be a
 * chest too. ChestAlignment.AlignedYaw picks the yaw from the ghost's and the target's yaw. The
 * ghost is rotated only when that yaw differs by at least TurnTolerance.
 */
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Snapping.Domain;
using ChestSnapping.Features.Snapping.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Integrations.Harmony
{
    // Runs after FindClosestSnapPoints; when a chest ghost has snapped onto another chest,
    // turns the ghost to face the same way as the chest it just snapped onto.
    [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
    internal static class SnapAlignPatch
    {
        /// <summary>
        /// Smallest yaw change in degrees worth applying; smaller differences leave the ghost
        /// untouched.
        /// </summary>
        private const float TurnTolerance = 0.01f;

        internal static void Postfix(bool __result, Transform ghost, Transform b)
        {
            Piece target;
            // Short-circuiting means TryFindTarget only runs once ghost and b are known to be
            // non-null.
            if (!Eligible(__result, ghost, b) || !TryFindTarget(ghost, b, out target))
            {
                if (RuleLog.IsOn())
                    ModLog.Every("SnapAlignPatch.Postfix:28", RuleLog.StatusSeconds, $"{nameof(SnapAlignPatch)}.{nameof(Postfix)}: returns - inputs (__result={__result}, ghost={ghost}, " + $"b={b})");
                return;
            }
            float wanted = ghost.eulerAngles.y;
            float yaw = ChestAlignment.AlignedYaw(wanted, target.transform.eulerAngles.y);
            if (Mathf.Abs(ChestAlignment.Delta(yaw, wanted)) < TurnTolerance)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("SnapAlignPatch.Postfix:64", RuleLog.StatusSeconds, $"{nameof(SnapAlignPatch)}.{nameof(Postfix)}: returns - inputs (__result={__result}, ghost={ghost}, " + $"b={b})");
                return;
            }
            // Only yaw is kept; any pitch or roll on the ghost is reset to zero.
            ghost.rotation = Quaternion.Euler(0f, yaw, 0f);

            ModLog.Verbose("SnapAlignPatch: " + ChestIdentity.GetPrefabName(ghost.gameObject) + " snapped to " + ChestIdentity.GetPrefabName(target.gameObject) + ", yaw " + wanted.ToString("0.0") + " -> " + yaw.ToString("0.0"));
        }

        private static bool Eligible(bool snapped, Transform ghost, Transform b)
        {
            bool featureOn = ModSettings.PrefabsOn && ModSettings.AlignRotation.Value;
            bool transformsKnown = ghost != null && b != null;
            bool result = snapped && featureOn && transformsKnown;
            if (RuleLog.IsOn())
                ModLog.Every(nameof(SnapAlignPatch) + "." + nameof(Eligible), RuleLog.StatusSeconds, $"{nameof(SnapAlignPatch)}.{nameof(Eligible)}: returns {result} (snapped={snapped}, featureOn={featureOn}, " + $"transformsKnown={transformsKnown})");
            return result;
        }

        private static bool TryFindTarget(Transform ghost, Transform b, out Piece target)
        {
            bool ghostIsChest = ChestIdentity.IsChest(ghost.gameObject);
            // GetComponentInParent also checks b itself, so a snap transform on the piece's own
            // object or on any child finds the owning Piece.
            target = ghostIsChest ? b.GetComponentInParent<Piece>() : null;
            bool result = target != null && ChestIdentity.IsChest(target.gameObject);
            if (RuleLog.IsOn())
                ModLog.Every(nameof(SnapAlignPatch) + "." + nameof(TryFindTarget), RuleLog.StatusSeconds, $"{nameof(SnapAlignPatch)}.{nameof(TryFindTarget)}: returns {result} (ghost={ghost}, ghostIsChest={ghostIsChest}, " + $"target={target})");
            return result;
        }
    }
}
