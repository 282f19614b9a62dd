/*
 * Helpers shared by the console commands: printing to the game console, parsing floats and
 * three-number vectors from command words, formatting vectors with SnapAdjustText.Num, and looking
 * up prefabs in the loaded ZNetScene. The scene helpers have a path for when no scene is loaded:
 * name resolution keeps the typed name, the container list is empty, and NoteIfInactive checks the
 * included-prefab set instead. NoteIfInactive only prints notes and never stops a command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Presentation.Console
{
    // Small shared helpers for the chestsnap_* commands.
    internal static class CommandUtil
    {
        internal static void Print(string text)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("CommandUtil.Print(text=" + text + ")");
            }
            global::Console.instance.Print(text);
        }

        internal static bool TryParseFloat(string s, out float value)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("CommandUtil.TryParseFloat", RuleLog.StatusSeconds, "CommandUtil.TryParseFloat(s=" + s + ")");
            }
            // A comma becomes a dot before invariant parsing, so "0,25" reads as 0.25, while
            // "1,000.5" becomes "1.000.5" and fails. The string must not be null, since Replace is
            // called on it.
            bool ok = float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            if (RuleLog.IsOn())
            {
                ModLog.Every("CommandUtil.TryParseFloat:25", RuleLog.StatusSeconds, "CommandUtil.TryParseFloat: returns " + ok);
            }
            return ok;
        }

        internal static bool TryParseVector(string[] args, int start, out Vector3 v)
        {
            bool ok;

            if (RuleLog.IsOn())
            {
                ModLog.Every("CommandUtil.TryParseVector", RuleLog.StatusSeconds,
                             "CommandUtil.TryParseVector(args=" + args + ", start=" + start + ")");
            }
            v = Vector3.zero;
            // All three are set to zero first because the short-circuited chain below may leave
            // some out arguments unassigned as far as the compiler can tell.
            float x = 0f, y = 0f, z = 0f;
            // Three words from start onward are needed, and the length is checked before any
            // indexing. The && chain stops at the first word that fails to parse, and words after
            // the third are ignored. With start 1 and the words point 0,1 0 -0.2, the result is
            // (0.1, 0, -0.2).
            ok = args != null && args.Length >= start + 3
                              && TryParseFloat(args[start], out x)
                              && TryParseFloat(args[start + 1], out y)
                              && TryParseFloat(args[start + 2], out z);
            // On failure v stays Vector3.zero.
            if (ok)
            {
                v = new Vector3(x, y, z);
            }
            if (RuleLog.IsOn())
            {
                ModLog.Every("CommandUtil.TryParseVector:87", RuleLog.StatusSeconds,
                    $"CommandUtil.TryParseVector: returns {ok}, v={v} - inputs (args={args?.Length ?? 0} word(s), " +
                    $"start={start})");
            }
            return ok;
        }

        internal static string Fmt(Vector3 v)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("CommandUtil.Fmt(v=" + v + ")");
            }
            string result = "(" + SnapAdjustText.Num(v.x) + ", " + SnapAdjustText.Num(v.y) + ", "
                            + SnapAdjustText.Num(v.z) + ")";
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("CommandUtil.Fmt: returns " + result);
            }
            return result;
        }

        // exact (case-insensitive) name of a loaded prefab, else the typed name unchanged
        internal static string ResolvePrefabName(string typed)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("CommandUtil.ResolvePrefabName(typed=" + typed + ")");
            }
            // Both the lookup and the fallback return use the trimmed text. A match returns the
            // loaded prefab's own casing: typing piece_chest for a prefab named Piece_Chest gives
            // Piece_Chest.
            typed = typed.Trim();
            string result = LoadedPrefabName(typed) ?? typed;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("CommandUtil.ResolvePrefabName: returns " + result);
            }
            return result;
        }

        /// <summary>
        /// Linear scan of the scene's prefab list for the first case-insensitive name match. No
        /// scene or no match gives null.
        /// </summary>
        private static string LoadedPrefabName(string typed)
        {
            string result = null;
            GameObject[] prefabs = ZNetScene.instance != null
                                       ? ZNetScene.instance.m_prefabs.ToArray()
                                       : Array.Empty<GameObject>();
            foreach (GameObject p in prefabs)
            {
                if (p != null && string.Equals(p.name, typed, StringComparison.OrdinalIgnoreCase))
                {
                    result = p.name;
                    break;
                }
            }
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("CommandUtil.LoadedPrefabName: returns " + (result ?? "null")
                               + " for '" + typed + "' "
                               + $"({prefabs.Length} prefabs searched)");
            }
            return result;
        }

        // buildable containers among the loaded prefabs (empty in the main menu)
        internal static List<string> ContainerPrefabNames()
        {
            // Before a scene exists, a new empty list is returned. Otherwise a container is any
            // prefab with both a Piece and a Container component, sorted without case.
            if (ZNetScene.instance == null)
            {
                List<string> resultNoScene = new List<string>();
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("CommandUtil.ContainerPrefabNames: returns " + resultNoScene.Count + " names (no scene yet)");
                }
                return resultNoScene;
            }
            return ZNetScene.instance.m_prefabs
                            .Where(p => p != null && p.GetComponent<Piece>() != null
                                                  && p.GetComponent<Container>() != null)
                            .Select(p => p.name)
                            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                            .ToList();
        }

        internal static void NoteIfInactive(string name)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("CommandUtil.NoteIfInactive(name=" + name + ")");
            }
            // Prefabs being off is checked first, and offsets only when prefabs are on, so at most
            // one of these two notes prints.
            if (!ModSettings.PrefabsOn)
            {
                Print("Note: snap points are switched off right now ([General] Enable Mod / [Prefabs] Enable).");
            }
            else if (!ModSettings.OffsetsOn)
            {
                Print("Note: adjustments are switched off right now ([Offsets] Enable); they are saved but not applied.");
            }
            // With a scene, the name is checked against the loaded prefabs and their snap source.
            // Without one, the only check is membership in the included set.
            if (ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    Print("Note: no prefab named '" + name
                          + "' is loaded right now - check the spelling.");
                }
                else if (ChestIdentity.Source(prefab) == null)
                {
                    Print("Note: '" + name + "' has no snap points yet. Run: chestsnap_add " + name);
                }
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("CommandUtil.NoteIfInactive: returns - inputs (name=" + name + ")");
                }
            }
            else if (!PrefabSets.Included.Contains(name))
            {
                Print("Note: '" + name + "' has no snap points yet. Run: chestsnap_add " + name);
            }
        }
    }
}
