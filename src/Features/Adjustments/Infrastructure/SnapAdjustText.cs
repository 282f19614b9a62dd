/*
 * Parses the older single-line adjustment text into PrefabAdjust objects keyed by prefab name, and
 * formats vectors back into the same comma form. ParseLegacy splits entries at ';' and ParseEntry
 * takes the name before the first ':'. ParseEntry splits the rest at spaces and tabs, and
 * ParseToken reads each key=x,y,z token through TryParseVector and TryParseFloat. A malformed
 * token is logged as a warning and skipped, and the other tokens of its entry still apply. The
 * parser and Csv/Num both use the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ChestSnapping.Core;
using KydlCore.Common;
using ChestSnapping.Features.Snapping.Infrastructure;
using UnityEngine;

namespace ChestSnapping.Features.Adjustments.Infrastructure {
    internal static class SnapAdjustText {
        internal static Dictionary<string,PrefabAdjust> ParseLegacy(string? text) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustText.ParseLegacy(text={text})");
            }

            // Example: "chest: shift=0,0.5,0 grow=0.1,0,0; crate: shift=1,0,0" gives two entries.
            // A later "Chest" replaces an earlier "chest" because keys compare case-insensitively,
            // and empty adjustments are left out.
            var parsed              = new Dictionary<string,PrefabAdjust>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in string.IsNullOrWhiteSpace(text) ? Array.Empty<string>()
                                                                  : text!.Split(new[] { ';' },StringSplitOptions.RemoveEmptyEntries)) {
                var adjust             = ParseEntry(entry,out var name);
                if (adjust is not null && !adjust.IsEmpty) {
                    parsed[name]        = adjust;
                }
            }

            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustText.ParseLegacy: returns {parsed.Count} prefab(s)");
            }
            return parsed;
        }

        private static PrefabAdjust? ParseEntry(string entry,out string name) {
            var colon              = entry.IndexOf(':');
            // colon > 0 requires text before the colon, so an entry with no colon or one starting
            // with it gets an empty name and a warning.
            name                    = colon > 0 ? entry.Substring(0,colon).Trim() : "";

            PrefabAdjust? adjust              = null;
            // A blank entry is skipped without a warning.
            if (string.IsNullOrWhiteSpace(entry)) {
                name                = "";
            } else if (name.Length == 0) {
                ModLog.Warn($"PrefabAdjustments: ignoring '{entry.Trim()}' (expected 'prefab: shift=x,y,z ...').");
            } else {
                adjust              = new PrefabAdjust();
                foreach (var token in entry.Substring(colon + 1).Split(new[] { ' ', '\t' },StringSplitOptions.RemoveEmptyEntries)) {
                    ParseToken(name,token,adjust);
                }
            }

            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustText.ParseEntry: returns {(adjust is null ? "null" : "an entry")} for '{name}'");
            }
            return adjust;
        }

        private static void ParseToken(string prefab,string token,PrefabAdjust adj) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustText.ParseToken(prefab={prefab}, token={token})");
            }

            var split              = token.IndexOf('=');
            Vector3 value;

            // split <= 0 covers a token with no '=' and one that starts with it; a value that is
            // not a valid vector also ignores the token.
            if (split <= 0 || !TryParseVector(token.Substring(split + 1),out value)) {
                ModLog.Warn($"PrefabAdjustments: ignoring '{token}' for {prefab} (expected key=x,y,z).");
                if (RuleLog.IsOn()) {
                    ModLog.Every("SnapAdjustText.ParseToken:92", RuleLog.StatusSeconds, $"SnapAdjustText.ParseToken: returns - inputs (prefab={prefab}, token={token}, "+
                                                     $"adj={adj})");
                }
                return;
            }

            // Trimmed and lowercased, so "Shift" matches too; a repeated key overwrites the
            // earlier value.
            var key                 = token.Substring(0,split).Trim().ToLowerInvariant();
            if (key == "shift") { adj.Shift = value;    return; }
            if (key == "grow")  { adj.Grow  = value;    return; }

            // Any other key is looked up by SnapLayout.TryFindPoint, whose index selects the slot
            // in Points.
            if (SnapLayout.TryFindPoint(key,out var index)) {
                adj.Points[index]   = value;
                return;
            }

            ModLog.Warn($"PrefabAdjustments: unknown key '{key}' for {prefab} (use shift, grow, or p1..p{SnapLayout.Points.Length}).");
        }

        private static bool TryParseVector(string csv,out Vector3 v) {
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustText.TryParseVector", RuleLog.StatusSeconds, $"SnapAdjustText.TryParseVector(csv={csv})");
            }

            v                       = Vector3.zero;
            var parts          = csv.Split(',');
            float x = 0f, y = 0f, z = 0f;

            // Needs exactly three parts: "1,2" and "1,2,3,4" fail, and so does "1,,2" because an
            // empty part does not parse. On failure v stays zero.
            var ok             = parts.Length == 3
                                      && TryParseFloat(parts[0],out x)
                                      && TryParseFloat(parts[1],out y)
                                      && TryParseFloat(parts[2],out z);
            if (ok) {
                v               = new Vector3(x,y,z);
            }

            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustText.TryParseVector:167", RuleLog.StatusSeconds, $"SnapAdjustText.TryParseVector: returns {ok}, v={v} ({parts.Length} part(s)) - inputs "+
                                                 $"(csv={csv})");
            }
            return ok;
        }

        private static bool TryParseFloat(string s,out float value) {
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustText.TryParseFloat", RuleLog.StatusSeconds, $"SnapAdjustText.TryParseFloat(s={s})");
            }

            // Accepts a sign, a '.' decimal point and an exponent such as "1e-3"; a ',' decimal
            // point cannot occur, as it was split off as an axis separator.
            var ok                  = float.TryParse(s.Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out value);

            if (RuleLog.IsOn()) {
                ModLog.Every("SnapAdjustText.TryParseFloat:445", RuleLog.StatusSeconds, $"SnapAdjustText.TryParseFloat: returns {ok} for '{s}'");
            }
            return ok;
        }

        internal static string Csv(Vector3 v) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustText.Csv(v={v})");
            }

            var result              = Num(v.x) + "," + Num(v.y) + "," + Num(v.z);

            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustText.Csv: returns {result}");
            }
            return result;
        }

        internal static string Num(float f) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustText.Num(f={f})");
            }

            // Negative zero compares equal to 0f, so this swaps it for positive zero before
            // formatting.
            if (f == 0f) { f = 0f; }
            // Keeps at most four decimals and no trailing zeros: 2 gives "2", 0.123456 gives
            // "0.1235".
            var result              = f.ToString("0.####",CultureInfo.InvariantCulture);

            if (RuleLog.IsOn()) {
                ModLog.Verbose($"SnapAdjustText.Num: returns {result}");
            }
            return result;
        }

    }
}
