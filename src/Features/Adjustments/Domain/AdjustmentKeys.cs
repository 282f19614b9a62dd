/*
 * Builds the settings-file names used for per-prefab adjustments and keeps the list of adjusted
 * prefab names in one normal form. Section names are a fixed prefix plus the trimmed prefab name,
 * and PrefabOf reverses that; AxisKey and PointKey name one axis entry inside a section.
 * IsValidName is the single gate for prefab names. ParseList, AddName and RemoveName all filter
 * through it, so every list they return holds only valid, case-insensitively unique names joined
 * by ", ".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestSnapping.Core;

namespace ChestSnapping.Features.Adjustments.Domain {
    internal static class AdjustmentKeys {
        private static readonly char[] AxisNames    = new[] { 'X', 'Y', 'Z' };

        internal const  string SectionPrefix        = "Offsets - ";

        internal const  int    MaxNameLength        = 80;

        /// <summary>
        /// Brackets and '=' would break the section header and key lines of the config file, and
        /// ',' and ';' are the separators ParseList splits on.
        /// </summary>
        private static readonly char[] Forbidden    = { '[', ']', '=', ',', ';', '\n', '\r', '\t', '\\' };

        internal const string   VisibleBoundsKey    = "Visible Bounds";

        internal static string SectionOf(string? prefab) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.SectionOf", RuleLog.StatusSeconds, $"AdjustmentKeys.SectionOf(prefab={prefab})");
            }

            var section                  = SectionPrefix + (prefab ?? string.Empty).Trim();

            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.SectionOf:34", RuleLog.StatusSeconds, $"AdjustmentKeys.SectionOf: returns {section}");
            }
            return section;
        }

        internal static string? PrefabOf(string? section) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.PrefabOf", RuleLog.StatusSeconds, $"AdjustmentKeys.PrefabOf(section={section})");
            }

            // The prefix match is ordinal and case-sensitive, and a section holding only the
            // prefix is rejected.
            if (section == null ||
                !section.StartsWith(SectionPrefix,StringComparison.Ordinal) ||
                section.Length == SectionPrefix.Length) {

                if (RuleLog.IsOn()) {
                    RuleLog.Every("AdjustmentKeys.PrefabOf:45", RuleLog.StatusSeconds, $"AdjustmentKeys.PrefabOf: returns null - '{section}' is not "+
                                                                        "an adjustment section");
                }
                return null;
            }

            // "Offsets - chest" gives "chest"; the prefix followed by nothing but spaces passes
            // the length check and yields an empty string.
            var prefab                 = section.Substring(SectionPrefix.Length).Trim();

            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.PrefabOf:48", RuleLog.StatusSeconds, $"AdjustmentKeys.PrefabOf: returns {prefab}");
            }
            return prefab;
        }

        internal static string AxisKey(string group,int axis) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.AxisKey", RuleLog.StatusSeconds, $"AdjustmentKeys.AxisKey(group={group}, axis={axis})");
            }

            // Axis is clamped to 0..2, so AxisKey("Shift",1) gives "Shift Y" and an axis of 5
            // gives "Shift Z" instead of throwing.
            var key                  = group + " " + AxisNames[Math.Max(0,Math.Min(2,axis))];

            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.AxisKey:58", RuleLog.StatusSeconds, $"AdjustmentKeys.AxisKey: returns {key}");
            }
            return key;
        }

        internal static string PointKey(int index,string pointName,int axis)
        {
            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.PointKey", RuleLog.StatusSeconds, $"AdjustmentKeys.PointKey(index={index}, pointName={pointName}, "+
                                                                 $"axis={axis})");
            }

            // The index is zero-based and shown one-based: PointKey(0,"Front",2) gives "Point 1
            // Front Z".
            var key                      = "Point " + (index + 1) + " " + pointName + " " + AxisNames[Math.Max(0,Math.Min(2,axis))];

            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.PointKey:68", RuleLog.StatusSeconds, $"AdjustmentKeys.PointKey: returns {key}");
            }
            return key;
        }

        internal static bool IsValidName(string? name) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.IsValidName", RuleLog.StatusSeconds, $"AdjustmentKeys.IsValidName(name={name})");
            }

            var trimmed            = name == null ? string.Empty : name.Trim();
            // After trimming, a valid name has 1 to 80 characters, nothing from Forbidden and no
            // inner space: " chest " passes as "chest", "my chest" fails.
            var valid              = trimmed.Length > 0 && trimmed.Length <= MaxNameLength && trimmed.IndexOfAny(Forbidden) < 0 && trimmed.IndexOf(' ') < 0;

            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.IsValidName:79", RuleLog.StatusSeconds, $"AdjustmentKeys.IsValidName: returns {valid} for '{trimmed}' (length {trimmed.Length}, "+
                                                 $"max {MaxNameLength}) (line 79)");
            }
            return valid;
        }

        internal static List<string> ParseList(string? csv) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.ParseList", RuleLog.StatusSeconds, $"AdjustmentKeys.ParseList(csv={csv})");
            }

            var list                = new List<string>();
            var seen                = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(csv)) {
                // "Chest, chest;box,,a=b" gives ["Chest","box"]: empty parts vanish, the first
                // spelling of a case-insensitive duplicate is kept, and "a=b" fails validation.
                foreach (var part in csv!.Split(new[] { ',', ';' },StringSplitOptions.RemoveEmptyEntries)) {
                    var name      = part.Trim();
                    if (IsValidName(name) && seen.Add(name)) {
                        list.Add(name);
                    }
                }
            }

            var joined         = string.Join(", ",list.ToArray());
            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.ParseList:101", RuleLog.StatusSeconds, $"AdjustmentKeys.ParseList: returns {list.Count} name(s): {joined}");
            }
            return list;
        }

        internal static string JoinList(IEnumerable<string>? names) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.JoinList", RuleLog.StatusSeconds, $"AdjustmentKeys.JoinList(names={names})");
            }

            // A null sequence gives an empty string.
            var joined                   = string.Join(", ",new List<string>(names ?? Array.Empty<string>()).ToArray());

            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.JoinList:111", RuleLog.StatusSeconds, $"AdjustmentKeys.JoinList: returns '{joined}'");
            }
            return joined;
        }

        internal static string AddName(string? csv,string? name) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.AddName", RuleLog.StatusSeconds, $"AdjustmentKeys.AddName(csv={csv}, name={name})");
            }

            var list                 = ParseList(csv);
            var trimmed              = name == null ? string.Empty : name.Trim();

            // The list is reparsed first, so the returned text is normalized even when nothing is
            // added because the name is invalid or already present.
            if (IsValidName(trimmed) && !list.Contains(trimmed, StringComparer.OrdinalIgnoreCase)) {
                list.Add(trimmed);
            }

            var result                    = JoinList(list);

            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.AddName:125", RuleLog.StatusSeconds, $"AdjustmentKeys.AddName: returns '{result}' after adding '{trimmed}'");
            }
            return result;
        }

        internal static string RemoveName(string? csv,string? name) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.RemoveName", RuleLog.StatusSeconds, $"AdjustmentKeys.RemoveName(csv={csv}, name={name})");
            }

            var list                  = ParseList(csv);
            // Matches the trimmed name case-insensitively, so removing "CHEST" drops "chest"; a
            // null name removes nothing.
            list.RemoveAll(x => string.Equals(x,(name ?? string.Empty).Trim(),StringComparison.OrdinalIgnoreCase));
            var joined               = JoinList(list);

            if (RuleLog.IsOn()) {
                RuleLog.Every("AdjustmentKeys.RemoveName:138", RuleLog.StatusSeconds, $"AdjustmentKeys.RemoveName: returns '{joined}' after removing '{name}'");
            }
            return joined;
        }

    }
}
