using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChestSnapping
{
    /// <summary>
    /// Pure string helpers for the prefab name lists.
    /// </summary>
    internal static class PrefabNames
    {
        /// <summary>Suffix Unity appends to cloned prefab names.</summary>
        private const string CloneSuffix = "(Clone)";

        /// <summary>
        /// Split a comma-separated prefab name list into a lookup set. Trims whitespace and skips empty
        /// entries. The set compares names case-insensitively.
        /// </summary>
        /// <param name="csv">Comma- or semicolon-separated list, e.g. "MyMod_Coop, piece_chest_wood_Prisoner"</param>
        /// <returns>case-insensitive set of trimmed, non-empty names</returns>
        internal static HashSet<string> Parse(string csv)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(csv)) return set;
            // Semicolons are accepted as separators as well as commas.
            foreach (string raw in csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = raw.Trim();
                if (name.Length > 0) set.Add(name);
            }
            return set;
        }

        /// <summary>
        /// Strip Unity's "(Clone)" suffix from an instantiated GameObject name so it matches the prefab identifier.
        /// </summary>
        /// <param name="objectName">GameObject.name e.g. "guardstone_wood(Clone)"</param>
        /// <returns>"guardstone_wood", or the original name if it has no clone suffix</returns>
        internal static string StripClone(string objectName)
        {
            // Null becomes an empty string, so callers can use the result as a lookup key without
            // a null check.
            if (objectName == null) return string.Empty;
            // The match is case-sensitive and removes only one suffix, so "x(Clone)(Clone)"
            // becomes "x(Clone)".
            return objectName.EndsWith(CloneSuffix, StringComparison.Ordinal)
                ? objectName.Substring(0, objectName.Length - CloneSuffix.Length)
                : objectName;
        }

        /// <summary>
        /// Appends one prefab name to a comma-separated list. Trailing commas / whitespace are trimmed first so the
        /// result never ends in ", ,".
        /// </summary>
        /// <param name="csv">existing list value (may be null/empty)</param>
        /// <param name="name">prefab name to add (trimmed input is the caller's concern)</param>
        /// <returns>comma-space-separated list with name appended</returns>
        internal static string Append(string csv, string name)
        {
            // Duplicates are not checked, and only trailing commas and spaces are trimmed.
            // Example: "A, B, " plus "C" gives "A, B, C".
            return string.IsNullOrWhiteSpace(csv)
                ? name
                : csv.TrimEnd(',', ' ') + ", " + name;
        }

        /// <summary>
        /// Removes occurrences of <paramref name="name"/> (case-insensitive, trimmed) from a comma-separated list and
        /// returns a normalized, comma-space-separated result. Names that became empty after trimming are dropped so the
        /// output never contains ", ," or leading/trailing commas. Example: "A, B ,  C" minus "B" → "A, C".
        /// </summary>
        /// <param name="csv">existing comma-separated list (may be null/empty)</param>
        /// <param name="name">name to remove (compared OrdinalIgnoreCase after trimming)</param>
        /// <returns>normalized list, or an empty string when the list becomes empty</returns>
        internal static string Remove(string csv, string name)
        {
            var remaining = new List<string>();
            // A null or empty list gives an empty string.
            if (!string.IsNullOrEmpty(csv))
            {
                foreach (string raw in csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string trimmed = raw.Trim();
                    // name is compared exactly as passed in; only the list items are trimmed.
                    // Every matching occurrence is dropped.
                    if (trimmed.Length > 0 && !string.Equals(trimmed, name, StringComparison.OrdinalIgnoreCase))
                        remaining.Add(trimmed);
                }
            }
            // Semicolon-separated input comes back comma-separated: "A;B" minus "C" gives "A, B".
            return string.Join(", ", remaining.ToArray());
        }
    }
}
