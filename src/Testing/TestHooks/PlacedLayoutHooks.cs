/*
 * Judges a chest stack that tests have already placed, read by index from the shared
 * PlacedPieceHooks.Placed list. One hook reports the deepest overlap between any two pieces'
 * visible mesh boxes. The other checks an eight-piece layout: #0 is the base, #1 and #2 each stack
 * on the piece before them, later indexes line up with #0 on fixed axes, and every piece with a
 * solid collider must rest on something. Layout checks add to one fault list, so a single run
 * reports every problem.
 */
using System;
using System.Collections.Generic;
using ChestSnapping.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Testing.TestHooks
{
    /// <summary>
    /// Test hooks that judge the placed chest stack: overlap of the visible meshes
    /// and the expected layout of the pieces.
    /// </summary>
    internal static class PlacedLayoutHooks
    {
        private const int StackedChests = 2;              // tower: 2 above the base
        private const float MinStackRise = 0.1f;          // a stacked chest rises above its base
        /// <summary>
        /// Used for both the ground-axis stack offsets and the line checks, so an offset of 0.05 m
        /// passes and 0.07 m fails.
        /// </summary>
        private const float LayoutTolerance = 0.06f;      // build snaps are centimetres
        /// <summary>
        /// The ray starts 0.05 m above the lowest face, so it reaches about 0.25 m below that face,
        /// which is the distance the floating message names.
        /// </summary>
        private const float GroundProbe = 0.3f;           // depth from just under the lowest face
        /// <summary>
        /// Indexes into Placed, each compared with #0. All of them stay below 8, the count
        /// PlacedLayout requires.
        /// </summary>
        private static readonly int[] SameHeightIndexes = {3, 4, 5, 6, 7};
        private static readonly int[] SameDepthIndexes = {3, 4};
        private static readonly int[] SameWidthIndexes = {6, 7};

        private static List<GameObject> Placed => PlacedPieceHooks.Placed;

        /// <summary>The biggest overlap depth between any two placed pieces' visible boxes.</summary>
        [TestHook("chestsnapping.placedVisibleOverlap")]
        internal static string PlacedVisibleOverlap()
        {
            // A null entry gives a zero-size box, and OverlapDepth scores that box as 0.
            var boxes = new List<Bounds>();
            foreach (var chest in Placed) boxes.Add(VisibleBox(chest));
            float max = 0f;
            string pair = "-";
            // Each unordered pair is compared once because j starts after i. The label stays "-"
            // when no pair has a depth above 0.
            for (int i = 0; i < boxes.Count; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                {
                    float depth = OverlapDepth(boxes[i], boxes[j]);
                    if (depth > max) { max = depth; pair = "#" + i + " x #" + j; }
                }
            string result = "max overlap " + max.ToString("0.000") + " (" + pair + ")";
            ModLog.Verbose("ModTestHooks: placedVisibleOverlap " + result);
            return result;
        }

        /// <summary>A piece's mesh extents, skipping the open pose and LOD shells.</summary>
        private static Bounds VisibleBox(GameObject go)
        {
            // The first usable renderer's bounds seed the box, so the default zero box at the
            // origin isn't folded in. With no usable renderer, that zero box is returned.
            var box = new Bounds();
            bool any = false;
            foreach (var mr in go != null
                ? go.GetComponentsInChildren<MeshRenderer>(false)
                : Array.Empty<MeshRenderer>())
            {
                // Skips disabled renderers, names containing "open" in any case, and names ending
                // in "LOD" (case-sensitive).
                if (!mr.enabled || mr.name.IndexOf("open",
                        StringComparison.OrdinalIgnoreCase) >= 0 || mr.name.EndsWith("LOD")) continue;
                if (any) box.Encapsulate(mr.bounds);
                else { box = mr.bounds; any = true; }
            }
            if (RuleLog.IsOn()) ModLog.Verbose($"PlacedLayoutHooks.VisibleBox: returns {box} (any={any}, go={go})");
            return box;
        }

        /// <summary>The smallest extent along which two boxes overlap (a face flush rounds to approx 0).</summary>
        private static float OverlapDepth(Bounds first, Bounds second)
        {
            var size1 = first.size;
            var size2 = second.size;
            var diff = first.center - second.center;
            // Renderer bounds are world-space axis-aligned boxes. Per axis, half the summed sizes
            // minus the centre gap is how far the boxes reach into each other: sizes 1 and 1 with
            // centres 0.9 apart give 0.1, and faces that just touch give 0.
            float dx = (size1.x + size2.x) * 0.5f - Mathf.Abs(diff.x);
            float dy = (size1.y + size2.y) * 0.5f - Mathf.Abs(diff.y);
            float dz = (size1.z + size2.z) * 0.5f - Mathf.Abs(diff.z);
            // A zero-size box, or no reach on any one axis, means no overlap. Otherwise the
            // shallowest axis is the depth, since moving apart along it alone would separate the
            // pair.
            bool empty = size1 == Vector3.zero || size2 == Vector3.zero;
            bool apart = dx <= 0f || dy <= 0f || dz <= 0f;
            float result = empty || apart ? 0f : Mathf.Min(dx, Mathf.Min(dy, dz));
            if (RuleLog.IsOn()) ModLog.Verbose($"PlacedLayoutHooks.OverlapDepth: returns {result}");
            return result;
        }

        /// <summary>Checks the placed stack: #1 and #2 stacked straight on the piece below, #3-#7 level with #0, #3-#4 in line in depth, #6-#7 in line across, and no solid chest floating.</summary>
        [TestHook("chestsnapping.placedLayout")]
        internal static string PlacedLayout()
        {
            string result;
            // With fewer than eight pieces this returns a message instead of faults, because the
            // index lists reach #7.
            if (Placed.Count < 8)
                result = "need 8 placed chests, have " + Placed.Count;
            else
            {
                var faults = new List<string>();
                AddStackFaults(faults);
                // Uses the pieces' transform positions (pivots), not box centres.
                var basePos = Placed[0].transform.position;
                AddLineFaults(faults, SameHeightIndexes, basePos, p => p.y, "m off the height of #0");
                AddLineFaults(faults, SameDepthIndexes, basePos, p => p.z, "m out of line (depth) with #0");
                AddLineFaults(faults, SameWidthIndexes, basePos, p => p.x, "m out of line (across) with #0");
                AddFloatingFaults(faults);
                result = faults.Count == 0 ? "layout ok" : "layout faults: " + string.Join("; ", faults.ToArray());
            }
            ModLog.Verbose("ModTestHooks: placedLayout " + result);
            return result;
        }

        /// <summary>Each stacked chest sits directly on its base: level on both ground axes, rising above it.</summary>
        private static void AddStackFaults(List<string> faults)
        {
            // Compares #1 with #0 and #2 with #1. An offset of (0.02, 0.9, -0.01) passes, while
            // (0.1, 0.9, 0) fails on x and (0, 0.05, 0) fails on the rise.
            for (int i = 1; i <= StackedChests; i++)
            {
                var offset = Placed[i].transform.position - Placed[i - 1].transform.position;
                if (Mathf.Abs(offset.x) > LayoutTolerance || Mathf.Abs(offset.z) > LayoutTolerance
                    || offset.y < MinStackRise)
                    faults.Add("#" + i + " is not stacked straight on #" + (i - 1)
                        + " (offset " + offset.ToString("0.00") + ")");
            }
        }

        /// <summary>Every listed piece is lined up with the base on the one axis that should be equal.</summary>
        private static void AddLineFaults(List<string> faults, IEnumerable<int> indexes, Vector3 basePos,
            Func<Vector3, float> axis, string what)
        {
            foreach (int i in indexes)
            {
                // The offset is signed so the message shows direction; for example, #3 sitting
                // 0.08 m past #0 in z is reported as 0.08 m out of line in depth.
                float off = axis(Placed[i].transform.position) - axis(basePos);
                if (Mathf.Abs(off) > LayoutTolerance)
                    faults.Add("#" + i + " is " + off.ToString("0.00") + " " + what);
            }
        }

        /// <summary>No solid chest is hovering: something solid other than the piece itself lies directly beneath it.</summary>
        private static void AddFloatingFaults(List<string> faults)
        {
            for (int i = 0; i < Placed.Count; i++)
            {
                // Pieces with no non-trigger collider are skipped, not counted as floating.
                if (!SolidBox(Placed[i], out var box)) continue;
                if (!RestsOnSomething(box, Placed[i].transform))
                    faults.Add("#" + i + " floats: nothing under it within 0.25 m");
            }
        }

        /// <summary>The bounds of the piece's non-trigger colliders.</summary>
        private static bool SolidBox(GameObject piece, out Bounds box)
        {
            box = new Bounds();
            bool any = false;
            // Without includeInactive, only colliders on active objects are gathered. Triggers are
            // skipped because they don't make the piece solid.
            foreach (var col in piece.GetComponentsInChildren<Collider>())
            {
                if (col.isTrigger) continue;
                if (any) box.Encapsulate(col.bounds);
                else { box = col.bounds; any = true; }
            }
            if (RuleLog.IsOn()) ModLog.Verbose($"PlacedLayoutHooks.SolidBox: returns {any} (box={box})");
            return any;
        }

        /// <summary>Whether anything (not this piece) lies just beneath the box's lowest face.</summary>
        private static bool RestsOnSomething(Bounds box, Transform piece)
        {
            // Starting the ray slightly inside the box lets it still hit a surface that is flush
            // with the lowest face.
            var origin = new Vector3(box.center.x, box.min.y + 0.05f, box.center.z);
            bool found = false;
            // RaycastAll gives no guaranteed hit order, so every hit is checked. Hits on this
            // piece's own colliders and on triggers are ignored, and any other collider counts as
            // support.
            foreach (var hit in Physics.RaycastAll(origin, Vector3.down, GroundProbe))
            {
                found = !hit.collider.isTrigger && !hit.collider.transform.IsChildOf(piece);
                if (found) break;
            }
            if (RuleLog.IsOn()) ModLog.Verbose($"PlacedLayoutHooks.RestsOnSomething: returns {found} (piece={piece})");
            return found;
        }
    }
}
