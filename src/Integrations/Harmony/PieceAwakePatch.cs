/*
 * Postfix on Piece.Awake that passes every piece, once awake, to ChestSnapPoints.Apply with false;
 * this patch does no filtering of its own.
 */
using ChestSnapping.Core;
using ChestSnapping.Features.Snapping.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace ChestSnapping.Integrations.Harmony
{
    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class PieceAwakePatch
    {
        internal static void Postfix(Piece __instance)
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(PieceAwakePatch) + ".Postfix", RuleLog.StatusSeconds, $"{nameof(PieceAwakePatch)}.{nameof(Postfix)}(__instance={__instance})");
            ChestSnapPoints.Apply(__instance, false);
        }
    }
}
