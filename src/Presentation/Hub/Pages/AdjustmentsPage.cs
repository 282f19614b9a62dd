/*
 * Builds the Offsets tab body: a help note, a row for adding prefabs, and one collapsible block
 * per name from SnapAdjustments.Names. Fill clears the root, redraws everything from that list and
 * stores the list, joined, in root.userData. Build schedules a check every PollMs that redraws
 * only when a freshly joined list differs from userData. One case-insensitive set of open names is
 * shared by every redraw, so expanded blocks stay expanded, and a block's config entries are
 * generated on its first opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Adjustments.Domain;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Infrastructure;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestSnapping.Presentation.Hub.Pages
{
    // The Offsets tab body: the prefab blocks, which need their own generator
    // (a block per adjusted prefab, added at runtime).
    internal static class AdjustmentsPage
    {
        private const int FieldMinWidth = 220;
        private const int PickMinWidth = 300;
        private const int SectionGapTop = 12;
        private const int SectionGapBottom = 6;
        private const string PickText = "Pick a known chest...";
        /// <summary>
        /// Interval of the list check in Build, in milliseconds, so a change to the adjusted
        /// prefabs shows on the page about half a second later at most.
        /// </summary>
        private const long PollMs = 500L;

        internal static VisualElement Build(ConfigFile config)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("AdjustmentsPage.Build(config={0})", config));
            }
            VisualElement root = new VisualElement { name = "chestsnap-adjustments" };
            // no row grows to fill the panel: extra height belongs below the list, not inside it.
            root.style.flexShrink = 0;
            // Names of expanded blocks. The set lives as long as the page and is handed to every
            // Fill, so a redraw keeps the same blocks open.
            HashSet<string> open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Fill(root, config, open, "");
            root.schedule.Execute(() =>
            {
                string now = AdjustmentKeys.JoinList(SnapAdjustments.Names());
                // Fill stores the same joined string it drew from, so a redraw the page did itself
                // leaves the strings equal and the next check does nothing. If a third prefab is
                // adjusted while userData holds the join of two, the fresh join differs and the
                // page is drawn again.
                if (!string.Equals(now, root.userData as string, StringComparison.Ordinal))
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Verbose("AdjustmentsPage: the prefab list changed from '" + root.userData
                                       + "' to '" + now + "' - page drawn again");
                    }
                    // Text typed in the add field is dropped here because the field is rebuilt
                    // empty; the open set is kept.
                    Fill(root, config, open, "");
                }
            }).Every(PollMs);
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("AdjustmentsPage.Build: returns the page with {0} child element(s)", root.childCount));
            }
            return root;
        }

        private static void Fill(VisualElement root, ConfigFile config, HashSet<string> open, string typed)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("AdjustmentsPage.Fill(open={0} open, typed={1})", open.Count, typed));
            }
            // Clearing discards every old block with its generated entries, so each block starts
            // unbuilt and builds again only if it is open.
            root.Clear();
            root.Add(UiControls.Note("Fine-tune where the snap points of a chest sit. Add a prefab, open its block "
                + "and type the numbers (metres along the chest's own axes: X right, Y up, Z front). Shift moves "
                + "all 14 points together, Grow makes the snap box bigger (+) or smaller (-) on that axis, and "
                + "each point has its own X / Y / Z offset. The Visible Bounds checkbox of a prefab counts only "
                + "while Global Visible Bounds is off (Prefabs tab)."));
            root.Add(AddRow(root, config, open, typed));
            List<string> names = SnapAdjustments.Names();
            if (names.Count == 0)
            {
                root.Add(UiControls.Note("No prefab is adjusted yet."));
            }
            foreach (string name in names)
            {
                // A separator goes before every block, including the first, so one also sits
                // between the add row and the list.
                root.Add(Separator());
                root.Add(Block(root, config, open, name));
            }
            // Stored after drawing from the same names list, so the poll in Build compares against
            // exactly what is on screen.
            root.userData = AdjustmentKeys.JoinList(names);
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("AdjustmentsPage.Fill: {0} prefab block(s) drawn: {1}",
                    names.Count, string.Join(", ", names.ToArray())));
            }
        }

        /// <summary>
        /// The add row: the included prefabs without an adjustment in a dropdown (the list
        /// empties as entries are adopted) plus a typed-name field for any other prefab.
        /// </summary>
        private static VisualElement AddRow(VisualElement root, ConfigFile config, HashSet<string> open, string typed)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("AdjustmentsPage.AddRow(typed=" + typed + ")");
            }
            // The field's change callback keeps draft current, and the button reads draft when
            // clicked, so it adds whatever is typed at that moment.
            string draft = typed;
            TextField field = UiControls.TextField(draft, AdjustmentKeys.MaxNameLength, v => draft = v);
            field.style.minWidth = FieldMinWidth;
            field.style.flexGrow = 1f;
            List<string> known = new List<string>();
            // The dropdown offers included prefabs that have no adjustment yet, matched without
            // case: if Names holds Piece_Chest, an included piece_chest is left out.
            foreach (string p in PrefabSets.Included)
            {
                if (SnapAdjustments.Names().FindIndex(n => string.Equals(n, p, StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    known.Add(p);
                }
            }
            known.Sort(StringComparer.OrdinalIgnoreCase);
            Action<string> add = name =>
            {
                // Both the dropdown choice and the button come through here. A false from Add
                // leaves the page as it is and only logs a warning.
                if (SnapAdjustments.Add(name))
                {
                    // The trimmed name goes into the open set, which ignores case, so the new
                    // block draws expanded after the redraw below.
                    open.Add(name.Trim()); // only a just-added form opens itself
                    Fill(root, config, open, "");
                }
                else
                {
                    ModLog.Warn("AdjustmentsPage: '" + name + "' cannot be added "
                                + "(a prefab name is one word without spaces, commas, = [ ] or ;).");
                }
            };
            VisualElement picker = UiControls.Dropdown(known, PickText,
                n => n == PickText ? PickText : n, add);
            picker.style.minWidth = PickMinWidth;
            picker.style.flexGrow = 1f;
            VisualElement row = UiControls.Line(
                picker,
                field,
                UiControls.Button("Add prefab", () => add(draft), true));
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("AdjustmentsPage.AddRow: returns the add row ({0} known chest(s) to pick from) (line ", known.Count) + "96)");
            }
            return row;
        }

        private static VisualElement Block(VisualElement root, ConfigFile config, HashSet<string> open, string name)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("AdjustmentsPage.Block(name={0}, open={1})", name, open.Contains(name)));
            }
            VisualElement block = new VisualElement();
            block.style.flexShrink = 0;
            VisualElement body = new VisualElement();
            body.style.flexShrink = 0;
            // Captured by show, so the entries are generated once per block. Closing the block
            // later only hides the body and keeps the entries.
            bool built = false; // the entries are generated only for an open block
            Action<bool> show = on =>
            {
                if (on && !built)
                {
                    body.Add(KyHub.ConfigEntries(config,
                        new[] { AdjustmentKeys.SectionOf(name) }));
                    built = true;
                }
                body.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            };
            bool isOpen = open.Contains(name);
            // Declared before assignment so the click lambda can refer to the button and change
            // its text.
            Button toggle = null;
            toggle = UiControls.Button((isOpen ? "v  " : ">  ") + name, () =>
            {
                // The new state comes from the open set, not from the button text. The set is
                // updated first, then the text and body follow it.
                bool on = !open.Contains(name);
                if (on)
                {
                    open.Add(name);
                }
                else
                {
                    open.Remove(name);
                }
                toggle.text = (on ? "v  " : ">  ") + name;
                show(on);
            }, false);
            // The summary note is computed once, when the block is built, so it reflects edits
            // only after the page is drawn again.
            block.Add(UiControls.Line(toggle,
                UiControls.Note(Summary(SnapAdjustments.Get(name))),
                UiControls.Button("Remove", () =>
                {
                    // Removal is followed by dropping the name from the open set and a full
                    // redraw. The redraw takes this block away and returns the prefab to the
                    // dropdown if it is included.
                    SnapAdjustments.Remove(name);
                    open.Remove(name);
                    Fill(root, config, open, "");
                }, false)));
            block.Add(body);
            show(isOpen);
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("AdjustmentsPage.Block: returns the block of {0} (open {1})", name, isOpen));
            }
            return block;
        }

        /// <summary>
        /// Builds a one-line text from the adjustment. Null or empty gives "no changes yet";
        /// otherwise the non-zero parts are joined by "; ". For example, a non-zero Shift, a zero
        /// Grow and two points give "shift x, y, z; 2 point(s)", with each number formatted by
        /// SnapAdjustText.Num.
        /// </summary>
        internal static string Summary(PrefabAdjust adj)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("AdjustmentsPage.Summary(adj={0})", adj));
            }
            if (adj == null || adj.IsEmpty)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("AdjustmentsPage.Summary: returns 'no changes yet' - adj=" + (adj == null ? "null" : "empty"));
                }
                return "no changes yet";
            }
            List<string> bits = new List<string>();
            // Unity's Vector3 equality is approximate, so a shift or grow within a tiny distance
            // of zero counts as zero and is left out.
            if (adj.Shift != Vector3.zero)
            {
                bits.Add("shift " + SnapAdjustText.Num(adj.Shift.x) + ", "
                         + SnapAdjustText.Num(adj.Shift.y) + ", " + SnapAdjustText.Num(adj.Shift.z));
            }
            if (adj.Grow != Vector3.zero)
            {
                bits.Add("grow " + SnapAdjustText.Num(adj.Grow.x) + ", "
                         + SnapAdjustText.Num(adj.Grow.y) + ", " + SnapAdjustText.Num(adj.Grow.z));
            }
            if (adj.Points.Count > 0)
            {
                bits.Add(adj.Points.Count + " point(s)");
            }
            string summary = string.Join("; ", bits.ToArray());
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("AdjustmentsPage.Summary: returns " + summary);
            }
            return summary;
        }

        private static VisualElement Separator()
        {
            const int SeparatorHeight = 2;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("AdjustmentsPage.Separator(): a line of {0} px between two prefab blocks", SeparatorHeight));
            }
            VisualElement line = new VisualElement();
            line.style.height = SeparatorHeight;
            line.style.flexShrink = 0;
            line.style.marginTop = SectionGapTop;
            line.style.marginBottom = SectionGapBottom;
            line.style.backgroundColor = UiKit.Border;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("AdjustmentsPage.Separator: returns the line (height {0})", SeparatorHeight));
            }
            return line;
        }
    }
}
