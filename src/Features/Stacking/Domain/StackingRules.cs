/*
 * Holds the pure rule StackingPatch uses to decide whether a placement needs the hit chest counted
 * as a support.
 */
using ChestSnapping.Core;

namespace ChestSnapping.Features.Stacking.Domain;

/// <summary>
/// The stacking decision, kept free of UnityEngine types.
/// </summary>
internal static class StackingRules
{
    /// <summary>Whether a chest ghost aimed at a chest that is not yet a support needs
    /// the hit chest counted as one</summary>
    internal static bool NeedsSupportOverride(bool ghostIsChest, bool hitIsChest, bool hitSupports)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every(seconds: RuleLog.StatusSeconds, key: "StackingRules.NeedsSupportOverride",
                message: $"StackingRules.NeedsSupportOverride(ghostIsChest={ghostIsChest}, hitIsChest={hitIsChest}, " +
                    $"hitSupports={hitSupports})");
        }

        // Example: (true, true, false) gives true. (true, true, true) gives false because the
        // chest already supports, and a non-chest on either side gives false.
        var result = ghostIsChest && hitIsChest && !hitSupports;


        if (RuleLog.IsOn())
        {
            RuleLog.Every(seconds: RuleLog.StatusSeconds, key: "StackingRules.NeedsSupportOverride:20",
                message: $"StackingRules.NeedsSupportOverride: returns {result}");
        }

        return result;

    }
}
