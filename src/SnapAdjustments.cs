/*
 * Holds the per-prefab snap-point offsets from the PrefabAdjustments setting, and converts them
 * between config text and an in-memory map. Load parses the text into a new case-insensitive map
 * and replaces the old one. Bad entries and tokens are skipped with a warning. Active and Get look
 * up one prefab; Active returns nothing while offsets are switched off. Edit changes one entry and
 * then writes the whole map back to the setting through Serialize. Serialize writes entries in a
 * fixed sorted order using invariant-culture numbers.
 */
using KydlCore.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ChestSnapping
{
    /// <summary>
    /// Per-prefab tweaks to where the snap points of a chest sit. Distances in metres along the
    /// chest's own axes (+X right, +Y up, +Z front).
    /// </summary>
    internal sealed class PrefabAdjust
    {
        /// <summary>Offset added to all snap points together (moves the whole set).</summary>
        public Vector3 Shift;
        /// <summary>Extra half-size of the snap box per axis (positive = bigger chest, negative = smaller).</summary>
        public Vector3 Grow;
        /// <summary>Point index (Q/E cycling order) -> offset added to that point only.</summary>
        public readonly Dictionary<int, Vector3> Points = new Dictionary<int, Vector3>();

        /// <summary>
        /// A point set to zero still counts, because Points.Count is checked rather than the point
        /// values.
        /// </summary>
        public bool IsEmpty { get { return Shift == Vector3.zero && Grow == Vector3.zero && Points.Count == 0; } }
    }

    /// <summary>
    /// Reads, parses and writes the PrefabAdjustments config value. Format:
    /// entries separated by ';', each "prefab: shift=x,y,z grow=x,y,z p5=x,y,z"
    /// (distances in metres along the chest's own axes; '.' is always the decimal separator).
    /// </summary>
    internal static class SnapAdjustments
    {
        /// <summary>
        /// Replaced as a whole by Load, never filled in place. Readers see either the old map or
        /// the new one.
        /// </summary>
        private static Dictionary<string, PrefabAdjust> _map = new Dictionary<string, PrefabAdjust>(StringComparer.OrdinalIgnoreCase);

        internal static PrefabAdjust Active(string prefab)
        {
            // Null both when the offsets gate is off and when the prefab has no entry. Get ignores
            // the gate, so editing still works while offsets are off.
            return ModSettings.OffsetsOn ? Get(prefab) : null;
        }

        internal static PrefabAdjust Get(string prefab)
        {
            PrefabAdjust adj;
            // Returns the stored instance itself; changing it outside Edit alters the map without
            // saving.
            return _map.TryGetValue(prefab, out adj) ? adj : null;
        }

        internal static void Edit(string prefab, Action<PrefabAdjust> change)
        {
            var adj = Get(prefab) ?? new PrefabAdjust();
            change(adj);
            // An entry whose values all end up zero is removed. Setting shift back to 0,0,0 with
            // no grow and no points deletes the prefab from the text.
            if (adj.IsEmpty) _map.Remove(prefab);
            else _map[prefab] = adj;
            Save();
        }

        private static void Save()
        {
            // Writing the entry raises the config file's SettingChanged event, which Plugin turns
            // into a queued refresh.
            ModSettings.Adjustments.Value = Serialize(_map);
        }

        internal static void Load(string text)
        {
            var map = new Dictionary<string, PrefabAdjust>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(text))
            {
                foreach (string entry in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.IsNullOrWhiteSpace(entry)) continue;
                    int colon = entry.IndexOf(':');
                    // A missing colon, or a colon in the first position, leaves the name empty and
                    // the entry is skipped.
                    string prefab = colon > 0 ? entry.Substring(0, colon).Trim() : "";
                    if (prefab.Length == 0)
                    {
                        ModLog.Warn("PrefabAdjustments: ignoring '" + entry.Trim() + "' (expected 'prefab: shift=x,y,z ...').");
                        continue;
                    }
                    var adj = new PrefabAdjust();
                    // Tokens are split on spaces and tabs, so a value must contain no spaces.
                    // "shift=0, 0, 0" becomes three tokens, and each one fails.
                    foreach (string token in entry.Substring(colon + 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                        ParseToken(prefab, token, adj);
                    // A later entry for the same prefab replaces an earlier one, and entries that
                    // parse to all zeros are dropped.
                    if (!adj.IsEmpty) map[prefab] = adj;
                }
            }
            _map = map;
        }

        private static void ParseToken(string prefab, string token, PrefabAdjust adj)
        {
            int eq = token.IndexOf('=');
            Vector3 value;
            // eq <= 0 rejects both a token with no '=' and one with an empty key such as "=1,2,3".
            if (eq <= 0 || !TryParseVector(token.Substring(eq + 1), out value))
            {
                ModLog.Warn("PrefabAdjustments: ignoring '" + token + "' for " + prefab + " (expected key=x,y,z).");
                return;
            }
            string key = token.Substring(0, eq).Trim().ToLowerInvariant();
            if (key == "shift") { adj.Shift = value; return; }
            if (key == "grow") { adj.Grow = value; return; }
            int index;
            // Repeating a key in one entry keeps the last value. Serialize writes a point back as
            // "p" followed by index + 1.
            if (SnapLayout.TryFindPoint(key, out index)) { adj.Points[index] = value; return; }
            ModLog.Warn("PrefabAdjustments: unknown key '" + key + "' for " + prefab + " (use shift, grow, or p1..p" + SnapLayout.Points.Length.ToString() + ").");
        }

        private static bool TryParseVector(string csv, out Vector3 v)
        {
            v = Vector3.zero;
            var parts = csv.Split(',');
            // Needs exactly three parts: "1,2" or "1,2,3,4" fail.
            if (parts.Length != 3) return false;
            float x, y, z;
            if (!TryParseFloat(parts[0], out x) || !TryParseFloat(parts[1], out y) || !TryParseFloat(parts[2], out z)) return false;
            v = new Vector3(x, y, z);
            return true;
        }

        private static bool TryParseFloat(string s, out float value)
        {
            // Invariant culture makes "0.05" parse the same on every system locale. A comma can
            // therefore only separate components, never mark decimals.
            return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static string Serialize(Dictionary<string, PrefabAdjust> map)
        {
            var names = new List<string>(map.Keys);
            // Sorting names and point indices keeps the output the same across saves whatever
            // order the dictionary holds. For example: "Crate: grow=-0.02,0,-0.02 p5=0,0.1,0".
            names.Sort(StringComparer.OrdinalIgnoreCase);
            var entries = new List<string>();
            foreach (string prefab in names)
            {
                var adj = map[prefab];
                var sb = new StringBuilder(prefab).Append(':');
                if (adj.Shift != Vector3.zero) sb.Append(" shift=").Append(Csv(adj.Shift));
                if (adj.Grow != Vector3.zero) sb.Append(" grow=").Append(Csv(adj.Grow));
                var indices = new List<int>(adj.Points.Keys);
                indices.Sort();
                foreach (int index in indices)
                    sb.Append(" p").Append(index + 1).Append('=').Append(Csv(adj.Points[index]));
                entries.Add(sb.ToString());
            }
            return string.Join("; ", entries.ToArray());
        }

        private static string Csv(Vector3 v)
        {
            return Num(v.x) + "," + Num(v.y) + "," + Num(v.z);
        }

        /// <summary>Config-ready number: up to 0.0001 m precision, '.' as decimal separator.</summary>
        internal static string Num(float f)
        {
            // -0f compares equal to 0f, so assigning the literal turns negative zero into plain
            // zero.
            if (f == 0f) f = 0f;              // no negative zero in the config
            // Rounds to at most four decimals and drops trailing zeros, so 1.5f gives "1.5" and
            // 0.123456f gives "0.1235".
            return f.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
