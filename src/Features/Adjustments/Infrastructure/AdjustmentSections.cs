/*
 * Keeps one BepInEx config section for each prefab named in the AdjustedPrefabs list, plus a cache
 * of the non-empty adjustments read from those sections. Sync binds sections for new names,
 * unbinds and saves away the sections of dropped names, then rebuilds Cache from every bound
 * section. Ensure runs Sync only while Stale is set and Config is assigned. Write pushes an
 * adjustment into a section's entries and marks the cache stale, so Cache is rebuilt from the
 * entries on the next Ensure. ImportLegacy moves the old single text entry into sections, and
 * Config must be set before Sync, Write or ImportLegacy use it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Adjustments.Domain;
using ChestSnapping.Features.Snapping.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Features.Adjustments.Infrastructure {
    /// <summary>
    /// The per-prefab configuration sections: for every prefab the AdjustedPrefabs entry names, one
    /// section with its Visible Bounds setting, Shift X/Y/Z, Grow X/Y/Z and an X/Y/Z triple for every
    /// snap point. The cached values are what the adjustments are read from; the cache follows the
    /// list and the file's entries.
    /// </summary>
    internal static class AdjustmentSections {
        /// <summary>Entries per vector: X, Y, Z.</summary>
        private const int Axes = 3;

        /// <summary>The order slot of the first Grow entry.</summary>
        private const int GrowOrder = 4;

        /// <summary>The order slot of the first point entry.</summary>
        private const int PointOrder = 7;

        /// <summary>
        /// The ConfigFile the sections are bound in.
        /// </summary>
        internal static ConfigFile Config { get; set; }

        /// <summary>
        /// Write the adjustment's shift, grow and point offsets into its section's entries without a
        /// save each: SaveOnConfigSet stays off while they are set, and one Save() follows.
        /// </summary>
        internal static void Write(AdjustmentEntries e, PrefabAdjust adj) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.Write(adj=" + adj + ")");
            }
            // With SaveOnConfigSet on, BepInEx rewrites the file on every Value change. With it
            // off, the six shift and grow values and every point triple are set in memory and
            // written by the single Save below. The section's Visible Bounds entry is not touched.
            bool previous = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try {
                SetVector(e.Shift, 0, adj.Shift);
                SetVector(e.Grow, 0, adj.Grow);
                for (int i = 0; i < SnapLayout.Points.Length; i++) {
                    Vector3 offset;
                    // A point missing from adj.Points is written as zero, so writing an adjustment
                    // also clears any older offset for that point. Point i's triple starts at slot
                    // i * 3, so point 2 starts at slot 6.
                    SetVector(e.Points, i * Axes, adj.Points.TryGetValue(i, out offset) ? offset : UnityEngine.Vector3.zero);
                }
            } finally {
                // This runs in finally, so the previous save mode is restored and the file saved
                // even when setting an entry throws. Stale makes the next Ensure re-read every
                // section into Cache, because Write leaves Cache as it was.
                Config.SaveOnConfigSet = previous;
                Config.Save();
                Stale = true;
            }
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.Write: shift " + SnapAdjustText.Csv(adj.Shift) + ", " + "grow " + SnapAdjustText.Csv(adj.Grow) + ", " + adj.Points.Count
                    + " point offset(s) written");
            }
        }

        /// <summary>
        /// Three consecutive entries set from one vector - X, Y, Z - each value cleaned.
        /// </summary>
        private static void SetVector(ConfigEntry<float>[] entries, int at, Vector3 v) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.SetVector(at=" + at + ", v=" + v + ")");
            }
            // at is the slot of the X entry, so at + 2 must lie inside the array: 0 for Shift and
            // Grow, a multiple of 3 up to 39 for Points.
            entries[at] .Value = Clean(v.x);
            entries[at + 1].Value = Clean(v.y);
            entries[at + 2].Value = Clean(v.z);
        }

        /// <summary>
        /// A config entry's float, rounded to 1e-4 - 0 when that is zero, which also folds a negative
        /// zero to 0.
        /// </summary>
        private static float Clean(float f) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.Clean(f=" + f + ")");
            }
            // Math.Round works on the float widened to double, to four places, with its default
            // round-half-to-even rule: 1.23456 gives 1.2346 and 0.00004 gives 0.
            float rounded = (float)Math.Round(f, 4);
            // -0.00001 rounds to negative zero, which equals 0f, so the positive literal 0 is
            // returned and the file never shows -0.
            float cleaned = rounded == 0f ? 0f : rounded;
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.Clean: returns " + cleaned + " for " + f);
            }
            return cleaned;
        }

        /// <summary>
        /// Run Sync when a config file is set and the sections are stale.
        /// </summary>
        internal static void Ensure() {
            if (RuleLog.IsOn()) {
                ModLog.Every("AdjustmentSections.Ensure", RuleLog.StatusSeconds, "AdjustmentSections.Ensure(): config bound " + (Config != null) + ", stale " + Stale);
            }
            // Without a config there is nothing to bind, and a cache that isn't stale already
            // matches the entries.
            if (Config == null || !Stale) {
                if (RuleLog.IsOn()) {
                    ModLog.Every("AdjustmentSections.Ensure:447", RuleLog.StatusSeconds, "AdjustmentSections.Ensure: returns - config bound " + (Config != null) + ", stale " + Stale + " (line 447)");
                }
                return;
            }
            Sync();
        }

        /// <summary>
        /// Bind a section for every prefab the list names, unbind the sections of prefabs no longer
        /// on it, and rebuild the cache. Returns how many prefabs carry a section.
        /// </summary>
        internal static int Sync() {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.Sync(): " + Bound.Count + " bound, list '" + ModSettings.AdjustedPrefabs.Value + "'");
            }
            // Stale is cleared before the list is read, so a stale mark set while this sync runs
            // stays set for the next Ensure.
            Stale = false;
            List<string> wanted = AdjustmentKeys.ParseList(ModSettings.AdjustedPrefabs.Value);
            foreach (string name in wanted) {
                // Bound compares names case-insensitively, so "Chest" and "chest" share one
                // section and a name that is already bound is not bound again.
                if (!Bound.ContainsKey(name)) {
                    Bound[name] = BindSection(name);
                }
            }
            // Names to drop are gathered first, because Bound can't be changed while its Keys are
            // being enumerated.
            List<string> removed = new List<string>();
            foreach (string name in Bound.Keys) {
                // This uses the same case-insensitive comparison as Bound, so a name that differs
                // only in case is not dropped.
                if (!wanted.Exists(w => string.Equals(w, name, StringComparison.OrdinalIgnoreCase))) {
                    removed.Add(name);
                }
            }
            foreach (string name in removed) {
                UnbindSection(name, Bound[name]);
                Bound.Remove(name);
            }

            // The new dictionary is filled completely and then assigned in one step, so a reader
            // of Cache gets either the old contents or the new ones, never a half-built one.
            // Sections whose values are all zero are left out.
            Dictionary<string, PrefabAdjust> cache = new Dictionary<string, PrefabAdjust>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, AdjustmentEntries> entry in Bound) {
                PrefabAdjust adj = Read(entry.Value);
                if (!adj.IsEmpty) {
                    cache[entry.Key] = adj;
                }
            }
            Cache = cache;
            // This counts every bound section, including those left out of the cache for being
            // empty.
            int count = Bound.Count;
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.Sync: returns " + count + " prefab(s) with a section (" + cache.Count + " " + "adjusted, " + removed.Count + " section(s) removed) (line 242)");
            }
            return count;
        }

        /// <summary>
        /// The ConfigurationManager attributes that place entry n of a section: the higher the order,
        /// the earlier the entry is shown, so the entries appear in binding order.
        /// </summary>
        private static ConfigurationManagerAttributes OrderOf(int n) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.OrderOf(n=" + n + ")");
            }
            // Order is 1000 - n: Visible Bounds (n 0) gets 1000, Shift X 999, Grow X (n 4) 996,
            // and the Y of point index 2 (n = 7 + 6 + 1 = 14) gets 986.
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes {
                Order = ConfigOrder.FirstOrder - n
            };
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.OrderOf: returns order " + attributes.Order + " for entry " + n);
            }
            return attributes;
        }

        /// <summary>
        /// Bind the section of one prefab: its Visible Bounds setting, then Shift and Grow on the three
        /// axes X, Y, Z (the chest's own axes) and an X, Y, Z triple per snap point.
        /// </summary>
        private static AdjustmentEntries BindSection(string prefab) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.BindSection(prefab=" + prefab + ")");
            }
            // AdjustmentKeys supplies the section and key names. Config.Bind picks up a value
            // already saved under a key, so the defaults below only apply to keys not yet in the
            // file.
            string section = AdjustmentKeys.SectionOf(prefab);
            AdjustmentEntries e = new AdjustmentEntries();
            // The default is the global VisibleBounds value at bind time, or false while that
            // setting doesn't exist yet.
            e.Visible = Config.Bind(section, AdjustmentKeys.VisibleBoundsKey, ModSettings.VisibleBounds != null && ModSettings.VisibleBounds.Value, new ConfigDescription(
                "Measure the snap box of " + prefab + " from its colliders AND its closed, visible "
                + "meshes (not the open lid). Used for this prefab when [Prefabs] Global Visible Bounds "
                + "is off; when that is on, every chest follows [Prefabs] VisibleBounds instead.",
                null, OrderOf(0)));
            for (int axis = 0; axis < Axes; axis++) {
                e.Shift[axis] = Config.Bind(section, AdjustmentKeys.AxisKey("Shift", axis), 0f, new ConfigDescription(
                    "Moves all 14 snap points of " + prefab + " together along this axis, in metres "
                    + "along the chest's own axes (X right, Y up, Z front). A positive number moves "
                    + "them the way the axis points.",
                    null, OrderOf(1 + axis)));
            }
            for (int axis = 0; axis < Axes; axis++) {
                e.Grow[axis] = Config.Bind(section, AdjustmentKeys.AxisKey("Grow", axis), 0f, new ConfigDescription(
                    "Added to the half-size of the snap box of " + prefab + " along this axis, in metres: "
                    + "0.05 makes the box 10 cm bigger on that axis, a negative number makes it smaller.",
                    null, OrderOf(GrowOrder + axis)));
            }
            for (int i = 0; i < SnapLayout.Points.Length; i++) {
                for (int axis = 0; axis < Axes; axis++) {
                    // Point i's axis a goes into slot i * 3 + a of the 42-slot array, so the Z of
                    // point index 13 is slot 41.
                    e.Points[i * Axes + axis] = Config.Bind(section, AdjustmentKeys.PointKey(i, SnapLayout.Points[i].EnglishName, axis), 0f,
                        new ConfigDescription(
                            "Moves only snap point " + (i + 1) + " (" + SnapLayout.Points[i].EnglishName + ") of " + prefab + ", in metres along the chest's own "
                            + "axes (X right, Y up, Z front). Point numbers follow the Q / E cycling order.",
                            null, OrderOf(PointOrder + i * Axes + axis)));
                }
            }
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.BindSection: returns the entries of section '" + section + "' " + "(" + (e.Shift.Length + e.Grow.Length + e.Points.Length) + " entries) (line 278)");
            }
            return e;
        }

        /// <summary>
        /// Remove a section's entries from the config file's bindings and save the file, so the
        /// section no longer sits on disk.
        /// </summary>
        private static void UnbindSection(string prefab, AdjustmentEntries e) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.UnbindSection(prefab=" + prefab + ")");
            }
            // The float entries and Visible are all removed. Remove returns false for a definition
            // that isn't bound, so removed counts only actual removals.
            List<ConfigEntry<float>> all = new List<ConfigEntry<float>>(e.Shift);
            all.AddRange(e.Grow);
            all.AddRange(e.Points);
            // ConfigFile is itself the dictionary of bindings, so removing a definition unbinds
            // that entry and the Save below writes the file without it.
            IDictionary<ConfigDefinition, ConfigEntryBase> bindings = Config;
            int removed = 0;
            foreach (ConfigEntry<float> entry in all) {
                if (bindings.Remove(entry.Definition)) {
                    removed++;
                }
            }
            // Visible is the one entry field that isn't created along with the entries object, so
            // it is checked for null.
            if (e.Visible != null && bindings.Remove(e.Visible.Definition)) {
                removed++;
            }

            Config.Save();
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.UnbindSection: removed " + removed + " of " + (all.Count + 1) + " entries of '" + prefab + "'");
            }
        }

        /// <summary>
        /// One section's cached adjustment: the Points dictionary only carries the nonzero point
        /// offsets.
        /// </summary>
        private static PrefabAdjust Read(AdjustmentEntries e) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.Read(e=" + e + ")");
            }
            // Values are taken from the entries as they are now, including changes made to them
            // outside Write.
            PrefabAdjust adj = new PrefabAdjust {
                Shift = new UnityEngine.Vector3(e.Shift[0].Value, e.Shift[1].Value, e.Shift[2].Value),
                Grow = new UnityEngine.Vector3(e.Grow[0].Value, e.Grow[1].Value, e.Grow[2].Value)
            };
            for (int i = 0; i < SnapLayout.Points.Length; i++) {
                Vector3 offset = new UnityEngine.Vector3(e.Points[i * Axes].Value, e.Points[i * Axes + 1].Value, e.Points[i * Axes + 2].Value);
                // Unity's Vector3 != compares approximately, so an offset within about 1e-5 of
                // zero counts as none. Leaving zero offsets out lets IsEmpty be true for an
                // all-zero section.
                if (offset != UnityEngine.Vector3.zero) {
                    adj.Points[i] = offset;
                }
            }
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.Read: returns shift " + SnapAdjustText.Csv(adj.Shift) + ", " + "grow " + SnapAdjustText.Csv(adj.Grow) + ", " + adj.Points.Count + " point offset(s) (line 310)");
            }
            return adj;
        }

        /// <summary>
        /// The old text entry (Adjustments) turned into per-prefab sections: every prefab it names is
        /// added to the list and its values written into its section, then the text entry is cleared.
        /// Returns how many prefabs were moved.
        /// </summary>
        internal static int ImportLegacy(string text) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.ImportLegacy(text=" + text + ")");
            }
            // With nothing to import, no names are added, no sync runs and nothing is saved.
            if (string.IsNullOrWhiteSpace(text)) {
                if (RuleLog.IsOn()) {
                    ModLog.Verbose("AdjustmentSections.ImportLegacy: returns " + 0 + " - the old text entry is empty "
                        + "(text='" + text + "')");
                }
                return 0;
            }
            Dictionary<string, PrefabAdjust> parsed = SnapAdjustText.ParseLegacy(text);
            foreach (KeyValuePair<string, PrefabAdjust> entry in parsed) {
                // Each name goes on the list first, so that the Sync below binds its section.
                // AddName gets the list as it stands after the previous name was added.
                ModSettings.AdjustedPrefabs.Value = AdjustmentKeys.AddName(ModSettings.AdjustedPrefabs.Value,
                    entry.Key);
            }
            // Sync has to run before the writes, because Write needs the bound entries; a name
            // still missing from Bound afterwards is skipped.
            Sync();
            foreach (KeyValuePair<string, PrefabAdjust> entry in parsed) {
                AdjustmentEntries e;
                if (Bound.TryGetValue(entry.Key, out e)) {
                    Write(e, entry.Value);
                }
            }
            // The old entry is cleared only after its values are in their sections, so a second
            // call finds it empty and imports nothing. The Save persists the cleared entry
            // together with the list.
            ModSettings.Adjustments.Value = string.Empty;
            Config.Save();
            // This counts the parsed prefabs, including any whose section was not found in Bound.
            int count = parsed.Count;
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentSections.ImportLegacy: returns " + count + " prefab(s) moved into their own sections "
                    + "(line 348)");
            }
            return count;
        }

        /// <summary>
        /// Every prefab's bound section entries, keyed by the prefab name from the list.
        /// </summary>
        internal static readonly Dictionary<string, AdjustmentEntries> Bound =
            new Dictionary<string, AdjustmentEntries>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The cached non-empty adjustments, keyed by prefab name, OrdinalIgnoreCase, swapped in whole.
        /// </summary>
        internal static Dictionary<string, PrefabAdjust> Cache { get; set; } = new Dictionary<string, PrefabAdjust>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True when the sections need a Sync.</summary>
        internal static volatile bool Stale = true;
    }

    /// <summary>The entries of one prefab's section: Shift and Grow on the three axes X, Y, Z, and an X, Y, Z triple per snap point in cycle order.</summary>
    internal sealed class AdjustmentEntries {
        /// <summary>
        /// Grow X, Y and Z sit in slots 0, 1 and 2, the same as Shift.
        /// </summary>
        internal readonly ConfigEntry<float>[] Grow = new ConfigEntry<float>[3];
        /// <summary>
        /// The 42 slots hold 14 X, Y, Z triples, with axis a of point i in slot i * 3 + a.
        /// BindSection and Read index it up to SnapLayout.Points.Length.
        /// </summary>
        internal readonly ConfigEntry<float>[] Points = new ConfigEntry<float>[42];
        internal readonly ConfigEntry<float>[] Shift = new ConfigEntry<float>[3];
        /// <summary>
        /// Null until BindSection sets it; UnbindSection checks for that.
        /// </summary>
        internal ConfigEntry<bool> Visible;
    }
}
