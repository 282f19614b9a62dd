/*
 * Gives callers one place to read and change per-prefab adjustment settings, backed by the prefab
 * entries in AdjustmentSections and the AdjustedPrefabs name list in ModSettings. Initialize must
 * run first: it stores the config file, sets the stale flag on any setting change, moves entries
 * from the older single-line text into sections, and syncs. Every read calls
 * AdjustmentSections.Ensure before touching Bound or Cache. Every change to the name list is
 * followed by Sync, so the bound entries follow the list. Log text is built only when
 * RuleLog.IsOn() is true, and frequent read paths use the throttled ModLog.Every.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using KydlCore.Common;
using ChestSnapping.Features.Adjustments.Domain;
using ChestSnapping.Features.Snapping.Infrastructure;
using ChestSnapping.Features.Snapping.Domain;

namespace ChestSnapping.Features.Adjustments.Infrastructure {

    internal static class SnapAdjustments {
        /// <summary>
        /// Returns the Sync count of prefabs with a section; the number of imported entries is only
        /// logged.
        /// </summary>
        internal static int Initialize(ConfigFile config) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustments.Initialize(config={config})");
            }

            AdjustmentSections.Config             = config;
            // Any change anywhere in the file sets the stale flag, including edits made outside
            // these methods; each call adds another subscription.
            AdjustmentSections.Config.SettingChanged += (_,_) => AdjustmentSections.Stale = true;
            // Runs before Sync, so prefabs taken from the old text entry are included in the
            // returned count.
            var moved               = AdjustmentSections.ImportLegacy(ModSettings.Adjustments.Value);
            var count               = AdjustmentSections.Sync();

            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustments.Initialize: returns {count} prefab(s) with a section, {moved} moved "+
                                "from the old text entry (line 79)");
            }
            return count;
        }

        internal static List<string> Names() {
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustments.Names", RuleLog.StatusSeconds, $"SnapAdjustments.Names(): stale {AdjustmentSections.Stale}, "+
                                                                 $"{AdjustmentSections.Bound.Count} bound");
            }

            AdjustmentSections.Ensure();
            // Names come from the AdjustedPrefabs setting, not from Bound, and ParseList has
            // already dropped invalid and duplicate names.
            var list                = AdjustmentKeys.ParseList(ModSettings.AdjustedPrefabs.Value);

            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustments.Names:88", RuleLog.StatusSeconds, $"SnapAdjustments.Names: returns {list.Count} prefab(s)");
            }
            return list;
        }

        internal static int EntryCount(string? prefab) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustments.EntryCount(prefab={prefab})");
            }

            AdjustmentSections.Ensure();
            // For a bound prefab the count is the lengths of its Shift, Grow and Points arrays
            // plus one; with 3, 3 and 6 that gives 13. A null or unbound name gives 0.
            var count               = prefab is not null && AdjustmentSections.Bound.TryGetValue(prefab.Trim(),out var e) ? e.Shift.Length + e.Grow.Length + e.Points.Length + 1 : 0;

            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustments.EntryCount: returns {count} entries for '{prefab}'");
            }
            return count;
        }

        internal static PrefabAdjust? Active(string? prefab) {
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustments.Active", RuleLog.StatusSeconds, $"SnapAdjustments.Active(prefab={prefab})");
            }

            // When ModSettings.OffsetsOn is false this returns null without looking the prefab up,
            // so stored adjustments stop applying but are not deleted.
            var adjustment          = ModSettings.OffsetsOn ? Get(prefab) : null;

            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustments.Active:96", RuleLog.StatusSeconds, $"SnapAdjustments.Active: returns {adjustment}");
            }
            return adjustment;
        }

        internal static bool? VisibleBoundsOf(string? prefab) {
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustments.VisibleBoundsOf", RuleLog.StatusSeconds, $"SnapAdjustments.VisibleBoundsOf(prefab={prefab})");
            }

            AdjustmentSections.Ensure();
            // Null means the prefab has no bound section, which differs from a stored false;
            // VisibleBoundsOn passes this on so the rules can fall back.
            var visible             = prefab is not null && AdjustmentSections.Bound.TryGetValue(prefab.Trim(),out var e) ? (bool?)e.Visible.Value : null;

            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustments.VisibleBoundsOf:110", RuleLog.StatusSeconds, $"SnapAdjustments.VisibleBoundsOf: returns {visible} for '{prefab}'");
            }
            return visible;
        }

        internal static bool SetVisibleBounds(string prefab,bool on) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustments.SetVisibleBounds(prefab={prefab}, on={on})");
            }

            // Add both validates the name and creates its section, so the Bound indexers below do
            // not miss for a name that passed.
            var changed             = Add(prefab);
            if (!changed) {
                if (RuleLog.IsOn()) {
                    ModLog.Verbose($"SnapAdjustments.SetVisibleBounds: returns {changed} - '{prefab}' is not a usable prefab name");
                }
                return changed;
            }

            AdjustmentSections.Bound[prefab.Trim()].Visible.Value = on;

            // Sets the same stale flag as the SettingChanged handler added in Initialize.
            AdjustmentSections.Stale    = true;
            // Re-reads the stored entry, so the result is false only if it does not hold the
            // requested value after the assignment.
            var result                  = AdjustmentSections.Bound[prefab.Trim()].Visible.Value == on;

            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustments.SetVisibleBounds: returns {result} for '{prefab}' set to {on}");
            }
            return result;
        }

        internal static bool VisibleBoundsOn(string? prefab) {
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustments.VisibleBoundsOn", RuleLog.StatusSeconds, $"SnapAdjustments.VisibleBoundsOn(prefab={prefab})");
            }

            // A missing global switch counts as on and a missing global value as off;
            // VisibleBoundsRules.Effective combines them with the per-prefab value or null.
            var global              = ModSettings.GlobalVisibleBounds is null || ModSettings.GlobalVisibleBounds.Value;
            var globalValue         = ModSettings.VisibleBounds is not null && ModSettings.VisibleBounds.Value;
            
            var shown               = VisibleBoundsRules.Effective(global,globalValue,VisibleBoundsOf(prefab));
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustments.VisibleBoundsOn:124", RuleLog.StatusSeconds, $"SnapAdjustments.VisibleBoundsOn: returns {shown} for '{prefab}'");
            }
            return shown;
        }

        internal static PrefabAdjust? Get(string? prefab) {
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustments.Get", RuleLog.StatusSeconds, $"SnapAdjustments.Get(prefab={prefab})");
            }

            AdjustmentSections.Ensure();
            var found               = prefab is not null && AdjustmentSections.Cache.TryGetValue(prefab.Trim(), out var adjustment) ? adjustment : null;

            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustments.Get:250", RuleLog.StatusSeconds, $"SnapAdjustments.Get: returns {found}");
            }
            return found;
        }

        /// <summary>
        /// Adds the name to AdjustedPrefabs and syncs, then reports whether the trimmed name has a
        /// bound section. A name already listed is not added twice, since AddName skips
        /// case-insensitive duplicates, yet still returns true if bound.
        /// </summary>
        internal static bool Add(string? prefab) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustments.Add(prefab={prefab})");
            }

            var valid               = AdjustmentKeys.IsValidName(prefab);
            if (!valid) {
                if (RuleLog.IsOn()) {
                    ModLog.Verbose($"SnapAdjustments.Add: returns {valid} - '{prefab}' is not a usable prefab name");
                }
                return valid;
            }

            ModSettings.AdjustedPrefabs.Value            = AdjustmentKeys.AddName(ModSettings.AdjustedPrefabs.Value,prefab);
            AdjustmentSections.Sync();

            var present                                  = AdjustmentSections.Bound.ContainsKey(prefab!.Trim());
            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustments.Add: returns {present} for '{prefab.Trim()}'");
            }
            return present;
        }

        internal static bool Remove(string? prefab) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustments.Remove(prefab={prefab})");
            }

            // Taken before removal: true means the prefab had a bound section. RemoveName reparses
            // the list, so this also drops any invalid or duplicate names left in the setting.
            var was                 = prefab is not null && AdjustmentSections.Bound.ContainsKey(prefab.Trim());
            ModSettings.AdjustedPrefabs.Value            = AdjustmentKeys.RemoveName(ModSettings.AdjustedPrefabs.Value,prefab);
            AdjustmentSections.Sync();

            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustments.Remove: returns {was} for '{prefab}'");
            }
            return was;
        }

        /// <summary>
        /// change gets the adjustment from Get, or a new PrefabAdjust when none is cached, and the
        /// result is written to the prefab's bound entry. An invalid name only logs a warning.
        /// </summary>
        internal static void Edit(string prefab,Action<PrefabAdjust> change) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustments.Edit(prefab={prefab}, change={change})");
            }

            if (!Add(prefab)) {
                ModLog.Warn($"SnapAdjustments.Edit: '{prefab}' cannot be adjusted (not a usable prefab name).");

                if (RuleLog.IsOn()) {
                    ModLog.Verbose($"SnapAdjustments.Edit: returns - inputs (prefab={prefab}, change={change})");
                }
                return;
            }

            var adjustment          = Get(prefab) ?? new PrefabAdjust();
            change(adjustment);
            AdjustmentSections.Write(AdjustmentSections.Bound[prefab.Trim()],adjustment);
        }


        internal static void Refresh() {
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustments.Refresh", RuleLog.StatusSeconds, $"SnapAdjustments.Refresh(): stale {AdjustmentSections.Stale}");
            }

            // Runs only Ensure, letting callers act on a pending stale flag without reading a
            // value.
            AdjustmentSections.Ensure();
        }

    }
}
