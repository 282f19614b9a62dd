/*
 * Reads and edits the list of chest prefab names, held as one comma- or semicolon-separated
 * string. Parse turns the list into a case-insensitive set for lookups. StripClone brings an
 * instantiated object's name back to the prefab form the list uses. Append and Remove return an
 * edited list string and leave storing it to the caller.
 */
using System;
using System.Collections.Generic;
using ChestSnapping.Core;

namespace ChestSnapping.Features.Snapping.Domain {
    /// <summary>
    /// The chest-prefab list: comma- or semicolon-separated names, matched against the prefab name of the
    /// chest ("Blackmetal_chest"), OrdinalIgnoreCase. Pure.
    /// </summary>
    internal static class PrefabNames {
        /// <summary>The word the game puts after an instantiated prefab's name.</summary>
        private const string CloneSuffix = "(Clone)";

        /// <summary>The list's names - empty and whitespace-only parts are dropped.</summary>
        internal static HashSet<string> Parse(string csv) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("PrefabNames.Parse", RuleLog.StatusSeconds, "PrefabNames.Parse(csv=" + csv + ")");
            }
            // The set is case-insensitive, so "Chest, chest" yields one name; null or whitespace
            // input returns this set empty.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(csv)) {
                if (RuleLog.IsOn()) {
                    RuleLog.Every("PrefabNames.Parse:31", RuleLog.StatusSeconds, "PrefabNames.Parse: returns " + names);
                }
                return names;
            }

            // RemoveEmptyEntries drops the empty part between two separators, and the trim below
            // drops parts made only of spaces: "a; b,, ,c" gives a, b and c.
            string[] parts = csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts) {
                string name = part.Trim();
                if (name.Length > 0) {
                    names.Add(name);
                }
            }
            if (RuleLog.IsOn()) {
                RuleLog.Every("PrefabNames.Parse:51", RuleLog.StatusSeconds, "PrefabNames.Parse: returns " + names);
            }
            return names;
        }

        /// <summary>
        /// The object's name without the "(Clone)" the game appends to a prefab it instantiates - the form
        /// a prefab list is written in. "Blackmetal_chest(Clone)" -> "Blackmetal_chest"; a name without
        /// the suffix is returned as it is, null as an empty string.
        /// </summary>
        internal static string StripClone(string objectName) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("PrefabNames.StripClone", RuleLog.StatusSeconds, "PrefabNames.StripClone(objectName=" + objectName + ")");
            }
            if (objectName == null) {
                string stripped = string.Empty;
                if (RuleLog.IsOn()) {
                    RuleLog.Every("PrefabNames.StripClone:44", RuleLog.StatusSeconds, "PrefabNames.StripClone: returns '" + stripped + "' - the object name is "
                        + (objectName ?? "null"));
                }
                return stripped;
            }
            // The suffix match is ordinal and case-sensitive, and only one trailing suffix is
            // removed, so "A(Clone)(Clone)" becomes "A(Clone)".
            return objectName.EndsWith(CloneSuffix, StringComparison.Ordinal)
                ? objectName.Substring(0, objectName.Length - CloneSuffix.Length)
                : objectName;
        }

        /// <summary>
        /// The list with one more name on it, joined ", ".
        /// </summary>
        internal static string Append(string csv, string name) {
            if (RuleLog.IsOn()) {
                RuleLog.Verbose("PrefabNames.Append(csv=" + csv + ", name=" + name + ")");
            }
            // Trailing commas and spaces are trimmed before the join, so "a, b, " plus c gives "a,
            // b, c". The name is appended even if the list already holds it. A trailing semicolon
            // stays, so "a;" plus c gives "a;, c", which Parse still reads as a and c.
            string result = string.IsNullOrWhiteSpace(csv) ? name : csv.TrimEnd(',', ' ') + ", " + name;
            if (RuleLog.IsOn()) {
                RuleLog.Verbose("PrefabNames.Append: returns " + result);
            }
            return result;
        }

        /// <summary>
        /// The list with one name off it - every empty part and every occurrence of the name (comparison
        /// OrdinalIgnoreCase) dropped, the rest joined ", " in order.
        /// </summary>
        internal static string Remove(string csv, string name) {
            if (RuleLog.IsOn()) {
                RuleLog.Verbose("PrefabNames.Remove(csv=" + csv + ", name=" + name + ")");
            }
            List<string> kept = new List<string>();
            if (!string.IsNullOrEmpty(csv)) {
                // Splitting and rejoining also normalises the separators: "a;B, ,b,c" with name b
                // gives "a, c". A null name matches nothing, so the list is only rewritten.
                foreach (string part in csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                    string item = part.Trim();
                    if (item.Length > 0 && !string.Equals(item, name, StringComparison.OrdinalIgnoreCase)) {
                        kept.Add(item);
                    }
                }
            }
            // If nothing is kept, the result is an empty string.
            string result = string.Join(", ", kept.ToArray());
            if (RuleLog.IsOn()) {
                RuleLog.Verbose("PrefabNames.Remove: returns " + result);
            }
            return result;
        }
    }
}
