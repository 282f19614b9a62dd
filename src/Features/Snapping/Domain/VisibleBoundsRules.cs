/*
 * Decides for each chest whether its closed visible meshes join its colliders when the snap box is
 * measured, using the global switch, the global value and an optional per-prefab value.
 */
using ChestSnapping.Core;

namespace ChestSnapping.Features.Snapping.Domain {
    /// <summary>
    /// The global visible-bounds switch against the per-prefab "Visible Bounds" setting. A pure
    /// decision, so every caller makes the same one.
    /// </summary>
    internal static class VisibleBoundsRules {
        /// <summary>
        /// Whether a chest gets visible-bounds measuring: while the global switch is on every chest
        /// follows the global value; while off a chest follows its own setting, or the global value
        /// when it has none.
        /// </summary>
        internal static bool Effective(bool global, bool globalValue, bool? prefabValue) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("VisibleBoundsRules.Effective", RuleLog.StatusSeconds, "VisibleBoundsRules.Effective(global=" + global
                    + ", globalValue=" + globalValue + ", prefabValue=" + prefabValue + ")");
            }
            // || binds tighter than ?:, so the global value wins when the switch is on or the
            // prefab has no value. (false, true, false) gives false from the prefab, (true, true,
            // false) gives true, and (false, true, null) gives true.
            bool value = global || !prefabValue.HasValue ? globalValue : prefabValue.Value;
            if (RuleLog.IsOn()) {
                RuleLog.Every("VisibleBoundsRules.Effective:24", RuleLog.StatusSeconds, "VisibleBoundsRules.Effective: returns " + value + " (global switch " + global + ", global "
                    + "value " + globalValue + ", prefab value " + prefabValue + ") (line 24)");
            }
            return value;
        }
    }
}
