/*
 * Recognises chests and pots among placed pieces and gives each one that qualifies fourteen extra
 * named snap-point children: eight at the corners of its bounds and six at its face centres.
 * ChestIdentity classifies a piece by its prefab name against PrefabSets. It tests exclusions
 * first, then the extra set, the built-in list and the API registry, and finally, when enabled,
 * any plain container. ChestSnapPoints uses that verdict to add, move or remove children whose
 * names come from SnapLayout, with positions measured by ChestBounds. SnapBoundsMath supplies box
 * helpers built from meshes and colliders, and SnapLocalization registers the points' English
 * names. Until PrefabSets.Rebuild runs, only the built-in names qualify and nothing is excluded;
 * RefreshAll applies a changed setting to pieces already in the world.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using KydlCore.Common;
using ChestSnapping.Core;
using UnityEngine;
using ChestSnapping.Configuration;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Domain;

namespace ChestSnapping.Features.Snapping.Infrastructure
{
    /// <summary>
    /// Decides whether a placed object is a chest or pot, and keeps the snap points on the
    /// pieces the mod manages in step with the setting.
    /// </summary>
    /// <remarks>
    /// A placed chest is told apart from other chests at runtime by its object name, not by a
    /// mod-specific piece component. If a future chest prefab needs to be recognised, add its
    /// object name to <see cref="PrefabSets.DefaultPrefabs"/> rather than registering a new
    /// behaviour.
    /// </remarks>
    internal static class ChestIdentity
    {
        /// <summary>
        /// Should snap points be added to this object, according to the settings?
        /// </summary>
        ///
        /// <remarks>
        /// Matches by the prefab name (the object name with <c>(Clone)</c> and any transform
        /// path removed). Anything in <see cref="PrefabSets.Included"/> qualifies, whatever its container type is.
        /// </remarks>
        ///
        internal static bool Wants(GameObject go)
        {
            // The guard stops the interpolated message from being built at all when rule logging
            // is off; the same pattern recurs throughout.
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestIdentity.Wants", RuleLog.StatusSeconds, $"ChestIdentity.Wants(go={go})");
            }
            // Wants honours the PrefabsOn switch through Source, while IsChest below does not, so
            // a piece can count as a chest yet get no snap points when the switch is off.
            bool result = Source(go) != null;
            if (RuleLog.IsOn() )
            {
            ModLog.Every("ChestIdentity.Wants:68", RuleLog.StatusSeconds, $"ChestIdentity.Wants: returns {result}");
            }
            return result;
        }

        /// <summary>
        /// Where an object gets its snap points from — or <c>null</c> if it does not
        /// qualify — as a short tag for the diagnostic line: <c>default</c> (the built-in
        /// chest and pot names), <c>extra</c> (a prefab set in Pieces and containers), <c>api</c>
        /// (registered through the chest API) or <c>auto</c> (an unrecognised container).
        /// When the prefab list is switched off nothing qualifies, so <see cref="Wants"/> says no
        /// and the object is left out.
        /// </summary>
        internal static string Source(GameObject go)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestIdentity.Source", RuleLog.StatusSeconds, $"ChestIdentity.Source(go={go})");
            }
            // With PrefabsOn false this short-circuits to null without classifying the object.
            string result = ModSettings.PrefabsOn ? Kind(go) : null;
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestIdentity.Source:75", RuleLog.StatusSeconds, "ChestIdentity.Source: returns " + result);
            }
            return result;
        }

        /// <summary>
        /// Does the object count as a chest or pot, for snap points and the other treatment?
        /// </summary>
        ///
        internal static bool IsChest(GameObject go)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestIdentity.IsChest", RuleLog.StatusSeconds, $"ChestIdentity.IsChest(go={go})");
            }
            // Unlike Wants, this calls Kind directly and ignores PrefabsOn.
            bool result = Kind(go) != null;
            if (RuleLog.IsOn() )
            {
            ModLog.Every("ChestIdentity.IsChest:82", RuleLog.StatusSeconds, $"ChestIdentity.IsChest: returns {result}");
            }
            return result;
        }
        /// <summary>
        /// Where this object qualifies from — as a short tag for the diagnostic line — or
        /// <c>null</c> if it does not: an excluded name never qualifies; otherwise the extra set,
        /// then the built-in list, then the names registered through the chest API, then — when
        /// enabled — any piece with a plain <see cref="Container"/> that is not a ship or cart
        /// (the automatic detection).
        /// </summary>
        private static string Kind(GameObject go)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestIdentity.Kind", RuleLog.StatusSeconds, $"ChestIdentity.Kind(go={go})");
            }
    // All the set lookups below use this one stripped name rather than go.name.
    string name = GetPrefabName(go);
    string kind = null;
    // The order of these tests fixes precedence. Excluded wins over every source, so listing a
    // built-in name there removes that chest. ExtraSet is checked before Included even though
    // Rebuild merges the extra names into Included, so an extra name is tagged extra rather than
    // default. Auto-detection comes last and only when enabled, so a listed name never depends on
    // the object's components.
    if(PrefabSets.Excluded.Contains(name)) { kind = null; }
    else if (PrefabSets.ExtraSet.Contains(name)) { kind = "extra"; }
    else if (PrefabSets.Included.Contains(name)) { kind = "default"; }
    else if (ChestSnapping.Integrations.Api.ChestRegistry.Contains(name)) { kind = "api"; }
    else if (ModSettings.AutoDetectContainers.Value && IsPlainContainer(go)) { kind = "auto"; }
    else { kind = null; }
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestIdentity.Kind:224", RuleLog.StatusSeconds, $"ChestIdentity.Kind: returns {(kind ?? ("null"))} - inputs (go={go})");
            }
            return kind;
        }
        /// <summary>
        /// A solid test for "this is a container": a <see cref="Container"/> that is not a
        /// ship (ships carry cargo but must not be snap-filled) and not a cart.
        /// </summary>
        internal static bool IsPlainContainer(GameObject go)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestIdentity.IsPlainContainer", RuleLog.StatusSeconds, $"ChestIdentity.IsPlainContainer(go={go})");
            }
            // GetComponent looks only at the object itself, not its children, so a Container on a
            // child does not make the piece qualify; the Ship and Vagon tests keep objects that
            // also carry those components out.
            return go.GetComponent<Container>() != null && go.GetComponent<Ship>() == null && go.GetComponent<Vagon>() == null;
        }

        /// <summary>
        /// The prefab name of the given object — its name with <c>(Clone)</c> and any
        /// <c>Root/Path</c> removed.
        /// </summary>
        internal static string GetPrefabName(GameObject go)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestIdentity.GetPrefabName", RuleLog.StatusSeconds, $"ChestIdentity.GetPrefabName(go={go})");
            }
            string result = PrefabNames.StripClone(go.name);
            if (RuleLog.IsOn() )
            {
            ModLog.Every("ChestIdentity.GetPrefabName:114", RuleLog.StatusSeconds, "ChestIdentity.GetPrefabName: returns " + result);
            }
            return result;
        }
    }


    /// <summary>
    /// Keeps a chest or pot's named snap points in step with the setting that
    /// says it should have them.
    /// </summary>
    /// <remarks>
    /// The points of <see cref="SnapLayout.Points"/> are added as children of a piece that
    /// qualifies and lacks them; when the piece stops qualifying they are taken away again.
    /// On a refresh, a piece that already has the points gets them re-positioned.
    /// </remarks>
    internal static class ChestSnapPoints
    {
        /// <summary>
        /// Set on each added point so it is picked up as a snap point alongside the game's own;
        /// RemovePoints resets it before destroying the point.
        /// </summary>
        private const string SnapTag = "snappoint";
        /// <summary>
        /// Every object name built by SnapLayout starts with this, since ObjectName is $ plus a
        /// TokenKey beginning chestsnap_, e.g. $chestsnap_top_center. CountPoints, PointIndex and
        /// RemovePoints use it to tell the mod's points from the game's, and the comparison is
        /// ordinal, so case must match.
        /// </summary>
        private const string NamePrefix = "$chestsnap_";

        ///
        /// Adds or removes the points on one piece to match the setting, and,
        /// when asked, re-positions the ones it already has.
        ///
        internal static void Apply(Piece piece, bool refresh = false)
        {
            // A null piece is ignored; nothing else is checked before the try block.
            if (piece == null)
            {
                if (RuleLog.IsOn())
                {
                ModLog.Every("ChestSnapPoints.Apply:35", RuleLog.StatusSeconds, $"ChestSnapPoints.Apply: returns - inputs (piece={piece}, refresh={refresh})");
                }
                return;
            }
            // The catch keeps one failing piece from stopping RefreshAll's loop over every loaded
            // piece; the failure is only logged as a warning.
            try
            {
                string prefabName = ChestIdentity.GetPrefabName(piece.gameObject);
                bool want = ChestIdentity.Wants(piece.gameObject);
                // has is true as soon as one prefixed child exists, so a piece holding only some
                // of its points counts as having them and is repositioned on a refresh rather than
                // filled up.
                bool has = HasPoints(piece.transform);
                ApplyState(piece.transform, prefabName, want, has, refresh);
                // Markers are synced only for pieces that keep their points; a piece that just
                // lost them is not passed to SnapMarkers here.
                if (want && SnapMarkers.Enabled)
                {
                    SnapMarkers.Sync(piece.transform);
                }
            }
            catch (Exception exception)
            {
                ModLog.Warn("ChestSnapPoints: could not update snap points on " + piece.name + ": " + exception);
            }
        }

        /// <summary>
        /// Adds the points when they are wanted and missing, re-positions them on a refresh,
        /// and removes them when they are no longer wanted.
        /// </summary>
        private static void ApplyState(Transform root, string prefabName, bool want, bool has, bool refresh)
        {
            // The branches form a small decision table, tried in order. Wanted and missing adds,
            // even on a refresh, since there is nothing to move. Wanted with refresh reaches the
            // second test only when has is true, so it moves existing points. Unwanted but present
            // removes them. Wanted with points and no refresh, or neither wanted nor present,
            // changes nothing.
            if (want && !has)
            {
                AddPoints(root, prefabName);
                ModLog.Verbose("ChestSnapPoints: added snap points to " + prefabName);
                return;
            }
            if (want && refresh)
            {
                Reposition(root, prefabName);
                return;
            }
            if (!want && has)
            {
                RemovePoints(root);
                ModLog.Verbose("ChestSnapPoints: removed snap points from " + prefabName);
                return;
            }
            if (RuleLog.IsOn())
            {
            ModLog.Verbose($"ChestSnapPoints.ApplyState: no change for {prefabName} (want={want}, has={has})");
            }
        }

        /// <summary>
        /// <see cref="Apply" /> for every loaded piece, so a change of a setting takes effect at once rather than on the next placement.
        /// And when the object does not need snap points, none are added later and any existing ones are removed.
        /// </summary>
        ///
        internal static void RefreshAll()
        {
            // FindObjectsSortMode.None skips sorting, which is enough because each piece is
            // handled independently. This overload returns only active objects, so pieces inactive
            // at this moment are not updated.
            Piece[] pieces = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None);
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestSnapPoints.RefreshAll", RuleLog.StatusSeconds, $"ChestSnapPoints.RefreshAll: {pieces.Length} loaded piece(s) checked");
            }
            foreach (Piece piece in pieces)
            {
                // refresh: true is what makes pieces that already have points get them moved to
                // the current layout, not just added or removed.
                Apply(piece, refresh: true);
            }
        }

        /// <summary>True when the object already carries snap points named by the mod.</summary>
        internal static bool HasPoints(Transform root)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestSnapPoints.HasPoints", RuleLog.StatusSeconds, $"ChestSnapPoints.HasPoints(root={root})");
            }
            bool result = CountPoints(root) > 0;
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestSnapPoints.HasPoints:122", RuleLog.StatusSeconds, $"ChestSnapPoints.HasPoints: returns {result}");
            }
            return result;
        }

        /// <summary>
        /// The number of the object's direct children whose name carries the mod's point prefix;
        /// the game's own snap points are not counted.
        /// </summary>
        ///
        internal static int CountPoints(Transform root)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestSnapPoints.CountPoints", RuleLog.StatusSeconds, $"ChestSnapPoints.CountPoints(root={root})");
            }
            int count = 0;
            // Only direct children are scanned; the ChestSnapVisibleBox child lacks the prefix and
            // is not counted, so a chest with all its points and its box returns 14.
            for (int i = 0; i < root.childCount; i++)
            {
                if (root.GetChild(i).name.StartsWith(NamePrefix, StringComparison.Ordinal))
                {
                    count++;
                }
            }
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestSnapPoints.CountPoints:132", RuleLog.StatusSeconds, $"ChestSnapPoints.CountPoints: returns {count}");
            }
            return count;
        }

        /// <summary>
        /// The index in the layout of the mod's snap point this is, or −1 when it is none of them.
        /// </summary>
        ///
        internal static int PointIndex(Transform t)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestSnapPoints.PointIndex", RuleLog.StatusSeconds, $"ChestSnapPoints.PointIndex(t={t})");
            }
            // A prefixed name that is not in the layout still gets −1 from IndexOfObjectName, so
            // callers need only test for a non-negative index.
            if (!t.name.StartsWith(NamePrefix, StringComparison.Ordinal))
            {
                return -1;
            }
            return SnapLayout.IndexOfObjectName(t.name);
        }

        #region Adding, repositioning and removing
 

        /// <summary>
        /// Adds the extra snap points as children of the piece's own root.
        ///
        /// </summary>
        private static void AddPoints(Transform root, string prefabName)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestSnapPoints.AddPoints", RuleLog.StatusSeconds, $"ChestSnapPoints.AddPoints(root={root}, prefabName={prefabName})");
            }
            // The box is ensured before the positions are measured; if measuring then fails, the
            // method returns without adding any point.
            ChestBounds.EnsureVisibleBox(root, prefabName);
            if (!ChestBounds.TryComputePositions(root, prefabName, out Vector3[] positions))
            {
                if (RuleLog.IsOn())
                {
                ModLog.Every("ChestSnapPoints.AddPoints:344", RuleLog.StatusSeconds, $"ChestSnapPoints.AddPoints: returns - inputs (root={root}, " + "prefabName=" + prefabName + ")");
                }
                return;
            }

            // Points are created in layout order, so positions[i] belongs to SnapLayout.Points[i].
            // Each child is named with that point's ObjectName, which is how PointIndex later maps
            // it back to the same slot.
            for (int i = 0; i < SnapLayout.Points.Length; i++)
            {
                var child = new GameObject(SnapLayout.Points[i].ObjectName) { tag = SnapTag };
                Transform t = child.transform;
                // With worldPositionStays false the local values set next are taken relative to
                // root. Identity rotation and unit scale leave each point as a pure offset in
                // root's space.
                t.SetParent(root, false);
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one;
                t.localPosition = positions[i];
            }
        }

        /// <summary>
        /// Moves an object's existing extra points to where the layout now puts
        /// them, and resizes the visible box to match. Each one is found by its
        /// name, so it lands in the right slot.
        /// </summary>
        private static void Reposition(Transform root, string prefabName)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestSnapPoints.Reposition", RuleLog.StatusSeconds, $"ChestSnapPoints.Reposition(root={root}, prefabName={prefabName})");
            }
            // Unlike AddPoints, this resizes an existing box rather than ensuring one.
            ChestBounds.SyncVisibleBox(root, prefabName);
            if (!ChestBounds.TryComputePositions(root, prefabName, out Vector3[] positions))
            {
                if (RuleLog.IsOn())
                {
                ModLog.Every("ChestSnapPoints.Reposition:379", RuleLog.StatusSeconds, $"ChestSnapPoints.Reposition: returns - inputs (root={root}, " + "prefabName=" + prefabName + ")");
                }
                return;
            }
            // Children are matched by name, not by child order, so points interleaved with the
            // game's own children still get the right slot; points missing from the piece are not
            // recreated here. E.g. a child named $chestsnap_top_center gets index 9 and
            // positions[9].
            for (int i = 0; i < root.childCount; i++)
            {
                Transform t = root.GetChild(i);
                int index = PointIndex(t);
                if (index >= 0)
                {
                    t.localPosition = positions[index];
                }
            }
        }

        /// Removes the points the mod made, together with its visible box.
        /// Named points belonging to anything else are left alone.
        /// Loops backwards so that removing a child does not skip the next one.
        private static void RemovePoints(Transform root)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("ChestSnapPoints.RemovePoints", RuleLog.StatusSeconds, $"ChestSnapPoints.RemovePoints(root={root})");
            }
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform t = root.GetChild(i);
                // The box is matched by its exact name, case included. Its removal also resets the
                // root's support colliders, and the continue skips the prefix test, which the box
                // name would fail anyway.
                if (t.name == ChestBounds.VisibleBoxName)
                {
                    UnityEngine.Object.Destroy(t.gameObject);
                    ChestBounds.ResetSupportColliders(root);
                    continue;
                }
                if (!t.name.StartsWith(NamePrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                // Clear the tag before destroying, so the game's scans for snap
                // points stop counting this one while it still exists this frame.
                t.gameObject.tag = "Untagged";
                UnityEngine.Object.Destroy(t.gameObject);
            }
        }

        #endregion

    }

    /// <summary>
    /// The source a chest or pot qualifies under: the built-in list, the Pieces and
    /// containers prefab set and the excluded names, plus their default
    /// values — used for snap points and the other treatment.
    /// </summary>
    internal static class PrefabSets
    {
        /// <summary>The mod's built-in list.</summary>
        internal static readonly string[] DefaultPrefabs =
        {
            "piece_chest_wood",
            "piece_chest",
            "piece_chest_private",
            "piece_chest_blackmetal",
            "piece_chest_grausten",
            "piece_chest_warderobe",
            "piece_chest_barrel",

            "piece_pot1",
            "piece_pot1_cracked",
            "piece_pot1_red",
            "piece_pot2",
            "piece_pot2_cracked",
            "piece_pot2_red",
            "piece_pot3",
            "piece_pot3_cracked",
            "piece_pot3_red",
        };

        /// Built when the list loads from the configuration <see cref="Rebuild"/>.
        internal static HashSet<string> Included { get; set; } = new HashSet<string>(DefaultPrefabs, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ExtraSet and Excluded start empty, so before the first Rebuild only the built-in names
        /// qualify and nothing is excluded. These initial sets use OrdinalIgnoreCase, so
        /// PIECE_CHEST matches piece_chest; the sets assigned by Rebuild use whatever comparer
        /// PrefabNames.Parse gives them.
        /// </summary>
        internal static HashSet<string> ExtraSet { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static HashSet<string> Excluded { get; set; }  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Rebuilds the sets from the configuration and refreshes the snap adjustments.</summary>
        internal static void Rebuild()
        {
            // ExtraSet is assigned first because Included is built from it just below.
            ExtraSet = PrefabNames.Parse(ModSettings.ExtraPrefabs.Value);
            Excluded = PrefabNames.Parse(ModSettings.ExcludedPrefabs.Value);

            // A new set is filled and then swapped in, rather than the current one being cleared
            // and refilled, so Included goes straight from the old complete set to the new one.
            // With the extra names merged in, Included covers every named source except the API
            // registry.
            var included = new HashSet<string>(DefaultPrefabs, StringComparer.OrdinalIgnoreCase);
            included.UnionWith(ExtraSet);
            Included = included;
            if (RuleLog.IsOn())
            {
            ModLog.Every("PrefabSets.Rebuild", RuleLog.StatusSeconds, $"PrefabSets.Rebuild: {Included.Count} included ({ExtraSet.Count} extra), {Excluded.Count} excluded");
            }
            // Refresh runs only after all three sets are replaced, so whatever it triggers sees
            // the new lists.
            SnapAdjustments.Refresh();
        }
    }

    /// <summary>
    /// Box helpers for placing snap points: the bounds of an object's visible meshes and
    /// the box outline of a collider.
    /// </summary>
    ///
    internal static class SnapBoundsMath
    {

        private const float Diameter = 2f;
        private const int BoxCorners = 8;

        /// <summary>
        /// Encapsulates world-space corners of each active MeshRenderer's local
        /// mesh bounds into <paramref name="bounds"/>, expressed in the
        /// coordinate space of <paramref name="root"/>.
        /// </summary>
        internal static void EncapsulateVisibleMeshes(
            Transform root, Matrix4x4 worldToRoot, ref Bounds bounds, ref bool found)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapBoundsMath.EncapsulateVisibleMeshes", RuleLog.StatusSeconds, $"SnapBoundsMath.EncapsulateVisibleMeshes(root={root}, worldToRoot={worldToRoot}, bounds={bounds}, " + $"found={found})");
            }
            // Passing true includes inactive renderers in the search; IsSeenOnClosedChest then
            // filters them by each object's activeSelf up to the root, so the result does not
            // depend on whether objects above the root are active.
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter mf = IsSeenOnClosedChest(mr, root)
                    ? mr.GetComponent<MeshFilter>()
                    : null;
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                // Multiplying worldToRoot by the mesh's localToWorld maps mesh-local points
                // straight into root space. The box grows by the mesh box's eight transformed
                // corners, so a rotated part yields a box aligned to root's axes that can be
                // larger than the part; e.g. a 1×1 square turned 45° about y spans about 1.41 in x
                // and z.
                Encapsulate(
                    ref bounds, ref found,
                    worldToRoot * mf.transform.localToWorldMatrix,
                    mf.sharedMesh.bounds.center,
                    mf.sharedMesh.bounds.size);
            }
        }

        /// A mesh counts as visible when the renderer is enabled, it and every object above it (up to and
        /// including the root) are active, and it is neither the mod's snap-point marker
        /// nor an object whose name contains <c>open</c>.
        private static bool IsSeenOnClosedChest(MeshRenderer mr, Transform root)
        {
            // A null or disabled renderer fails here, before the name and activity checks run.
            bool result = mr != null && mr.enabled;
    if(result) {
    string objectName = mr.gameObject.name;
    // Stopping at root.parent makes the walk include root itself; when root has no parent, stop is
    // null and the walk ends at root anyway. The case-insensitive open test skips any name
    // containing open, in any case, so opened parts stay out of the measured box.
    result = (objectName != SnapMarkers.MarkerName) && (objectName.IndexOf("open", StringComparison.OrdinalIgnoreCase) < 0) && ActiveUpTo(mr.transform, root.parent); }
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapBoundsMath.IsSeenOnClosedChest:255", RuleLog.StatusSeconds, $"SnapBoundsMath.IsSeenOnClosedChest: returns {result} (mr={mr})");
            }
            return result;
        }

        private static bool ActiveUpTo(Transform start, Transform stop)
        {
            bool active = true;
            // The walk ends at the first inactive object, at stop, which is not itself tested, or
            // past the top of the hierarchy. When start equals stop nothing is tested and the
            // result is true.
            for (Transform t = start; active && t != null && t != stop; t = t.parent)
            {
                active = t.gameObject.activeSelf;
            }
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapBoundsMath.ActiveUpTo", RuleLog.StatusSeconds, $"SnapBoundsMath.ActiveUpTo: returns {active} (start={start}, stop={stop})");
            }
            return active;
        }

        /// <summary>
        /// Gives a collider a box outline: a box's own, a sphere's
        /// diameter, a capsule's oriented size, or a mesh collider's mesh bounds. Any other
        /// shape gets a zero box and <c>false</c>.
        /// </summary>
        internal static bool TryGetColliderBox(Collider col, out Vector3 center, out Vector3 size)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapBoundsMath.TryGetColliderBox", RuleLog.StatusSeconds, $"SnapBoundsMath.TryGetColliderBox(col={col})");
            }
            bool result = true;
            // Every case gives center and size in the collider's own local space, before its
            // transform's rotation or scale.
            switch (col)
            {
                case BoxCollider box:
                    center = box.center;
                    size = box.size;
                    break;
                case SphereCollider sphere:
                    center = sphere.center;
                    // A sphere becomes a cube of side 2r; e.g. radius 0.5 gives (1, 1, 1).
                    size = Vector3.one * (sphere.radius * Diameter);
                    break;
                case CapsuleCollider capsule:
                    center = capsule.center;
                    size = CapsuleSize(capsule);
                    break;
                // A mesh collider with no mesh falls through to default and reports false.
                case MeshCollider mesh when mesh.sharedMesh != null:
                    center = mesh.sharedMesh.bounds.center;
                    size = mesh.sharedMesh.bounds.size;
                    break;
                default:
                    center = Vector3.zero;
                    size = Vector3.zero;
                    result = false;
                    break;
            }
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapBoundsMath.TryGetColliderBox:87", RuleLog.StatusSeconds, $"SnapBoundsMath.TryGetColliderBox: returns {result} - inputs (col={col})");
            }
            return result;
        }

        private static Vector3 CapsuleSize(CapsuleCollider capsule)
        {
            float diameter = capsule.radius * Diameter;
            // A capsule's height includes its end caps, and a height under the diameter leaves a
            // sphere, hence the Max; e.g. radius 0.5 and height 0.6 give a length of 1, not 0.6.
            float totalLength = Mathf.Max(capsule.height, diameter);
            Vector3 result = new Vector3(diameter, diameter, totalLength);
            // direction 0, 1 and 2 mean the x, y and z axes. z is the starting value, so any other
            // value is treated as z. E.g. radius 0.5 with height 3 along y gives (1, 3, 1).
            if (capsule.direction == 0)
            {
                result = new Vector3(totalLength, diameter, diameter);
            }
            else if (capsule.direction == 1)
            {
                result = new Vector3(diameter, totalLength, diameter);
            }
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapBoundsMath.CapsuleSize", RuleLog.StatusSeconds, $"SnapBoundsMath.CapsuleSize: returns {(result)} (direction={capsule.direction})");
            }
            return result;
        }

        internal static void Encapsulate(
            ref Bounds bounds, ref bool found,
            Matrix4x4 m, Vector3 center, Vector3 size)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapBoundsMath.Encapsulate", RuleLog.StatusSeconds, $"SnapBoundsMath.Encapsulate(bounds={bounds}, found={found}, m={m}, center={center}, size={size})");
            }
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i runs through all eight
            // corners: 0 is (−,−,−), 3 is (+,+,−) and 7 is (+,+,+).
            Vector3 half = size * 0.5f;
            for (int i = 0; i < BoxCorners; i++)
            {
                Vector3 localCorner = center + new Vector3(
                    (i & 1) == 0 ? -half.x : half.x,
                    (i & 2) == 0 ? -half.y : half.y,
                    (i & 4) == 0 ? -half.z : half.z);
                // MultiplyPoint3x4 applies rotation, scale and translation but no projection.
                Vector3 corner = m.MultiplyPoint3x4(localCorner);
                // found says whether bounds holds a real box yet. The first corner starts a
                // zero-size box at itself rather than encapsulating into a default Bounds, which
                // would drag in the origin. E.g. corners (1,0,0) and (3,0,0) give center (2,0,0)
                // and size (2,0,0), not a box reaching back to 0.
                if (!found)
                {
                    bounds = new Bounds(corner, Vector3.zero);
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(corner);
                }
            }
        }
    }

    /// <summary>
    /// One extra snap point — one of the eight corners of the bounds or one of the
    /// six face centres — with its English name for a translation entry and its token key.
    /// </summary>
    internal struct SnapDef : IEquatable<SnapDef>
    {


        /// <summary>Token key of the point's translation entry, without the <c>$</c>.</summary>
        internal string TokenKey;

        /// <summary>English name of the point in the translation file.</summary>
        internal string EnglishName;

        /// <summary>The point's position as a factor of the bounds half-extents, each of x/y/z being −1, 0 or 1.</summary>
        internal Vector3 Factor;
        /// <summary>
        /// Two points are equal when their token keys match; EnglishName and Factor are ignored,
        /// and GetHashCode hashes the same key so the two stay consistent.
        /// </summary>
        public bool Equals(SnapDef other)
        {
            bool result = TokenKey == other.TokenKey;
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapDef.Equals", RuleLog.StatusSeconds, $"SnapDef.Equals: returns {result} for {TokenKey} and {other.TokenKey}");
            }
            return result;
        }
        public override bool Equals(object obj)
        {
            bool result = obj is SnapDef other && Equals(other);
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapDef.Equals(object)", RuleLog.StatusSeconds, $"SnapDef.Equals(object): returns {result} for {TokenKey}");
            }
            return result;
        }

        public override int GetHashCode()
        {
            // A null key hashes to 0, matching Equals, where two null keys compare equal.
            int result = TokenKey == null ? 0 : TokenKey.GetHashCode();
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapDef.GetHashCode", RuleLog.StatusSeconds, $"SnapDef.GetHashCode: returns {result} for {TokenKey}");
            }
            return result;
        }
        /// <summary>The name the game looks the snap point up by — the token key prefixed with <c>$</c>.</summary>
        internal string ObjectName
        {
            // E.g. token key chestsnap_top_center gives $chestsnap_top_center, the name
            // ChestSnapPoints gives the child and the one its NamePrefix matches.
            get { return "$" + TokenKey; }
        }
    }

    /// <summary>
    /// The point layout of a chest or pot: eight points at the bounds corners, in octant
    /// order (bit 0 left/right, bit 1 front/back, bit 2 bottom/top), followed by one at the
    /// centre of each face (bottom, top, back, front, left, right).
    /// </summary>
    internal static class SnapLayout

    {
        private const int CornerCount = 8;

        /// <summary>The eight corners in octant order, then the six face centres.</summary>
        private static SnapDef[] Build()
        {
            List<SnapDef> result = new List<SnapDef>();
            for (int octant = 0; octant < CornerCount; octant++)
            {
                // x comes from bit 0 (0 = Left), y from bit 1 (0 = Front) and z from bit 2 (0 =
                // Bottom). Here y holds depth and z holds height, which is why the factor below is
                // built as (x, z, y): factor.y is then the height and factor.z the depth.
                float x = (octant & 1) == 0 ? -1f : 1f;
                float y = (octant & 2) == 0 ? 1f : -1f;
                float z = (octant & 4) == 0 ? -1f : 1f;
                string vertical = z < 0f ? "Bottom" : "Top";
                string depth = y > 0f ? "Front" : "Back";
                string side = x < 0f ? "Left" : "Right";
                // E.g. octant 0 gives Bottom Front Left with factor (−1, −1, 1), and octant 5
                // gives Top Front Right with (1, 1, 1). The corners take indices 0 to 7 and the
                // face centres 8 to 13, making 14 points in all.
                result.Add(Make(vertical + " " + depth + " " + side, new Vector3(x, z, y)));
            }
            // Face centres: bottom, top, back, front, left and right.
            result.Add(Make("Bottom Center", new Vector3(0f, -1f, 0f)));
            result.Add(Make("Top Center", new Vector3(0f, 1f, 0f)));
            result.Add(Make("Back Center", new Vector3(0f, 0f, -1f)));
            result.Add(Make("Front Center", new Vector3(0f, 0f, 1f)));
            result.Add(Make("Left Center", new Vector3(-1f, 0f, 0f)));
            result.Add(Make("Right Center", new Vector3(1f, 0f, 0f)));
            SnapDef[] points = result.ToArray();
            if (RuleLog.IsOn())
            {
            ModLog.Verbose($"SnapLayout.Build: returns {points}");
            }
            return points;
        }
        /// <summary>A snap point with its English name, token key and position factor.</summary>
        private static SnapDef Make(string english, Vector3 factor)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Verbose($"SnapLayout.Make(english={english}, factor={factor})");
            }
            // The key lower-cases the name and turns spaces into underscores, so Top Front Right
            // becomes chestsnap_top_front_right.
            return new SnapDef
            {
                EnglishName = english,
                TokenKey = "chestsnap_" + english.ToLowerInvariant().Replace(' ', '_'),
                Factor = factor
            };
        }

        /// <summary>The index of the snap point whose object name is given exactly — case and all — or −1.</summary>
        internal static int IndexOfObjectName(string objectName)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapLayout.IndexOfObjectName", RuleLog.StatusSeconds, "SnapLayout.IndexOfObjectName(objectName=" + objectName + ")");
            }
    int found = -1;
    // The loop stops at the first match. The comparison is ordinal, so $ChestSnap_Top_Center finds
    // nothing, while $chestsnap_top_center returns 9.
    for (int i = 0; found < 0 && i < Points.Length; i++)
    {
    found = string.Equals(Points[i].ObjectName, objectName, StringComparison.Ordinal) ? i : -1;
    }
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapLayout.IndexOfObjectName:118", RuleLog.StatusSeconds, $"SnapLayout.IndexOfObjectName: returns {found} - inputs (objectName={objectName})");
            }
            return found;
        }

        /// Resolves a point reference in a command or config — "p5"/"5" counting from one, or an English name
        /// with underscores or hyphens for spaces.
        /// Returns true with <paramref name="index"/> set, or false with −1 when the reference matches no point.
        internal static bool TryFindPoint(string key, out int index)
        {
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapLayout.TryFindPoint", RuleLog.StatusSeconds, "SnapLayout.TryFindPoint(key=" + key + ")");
            }
            index = -1;
            if (!string.IsNullOrWhiteSpace(key))
            {
                string trimmed = key.Trim();
                // A leading p or P is stripped only when something follows it, so p5 and 5 both
                // parse as 5, while a lone p goes on to the name lookup and fails.
                string digits = trimmed.Length > 1 && (trimmed[0] == 'p' || trimmed[0] == 'P') ? trimmed.Substring(1) : trimmed;
                if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                {
                    // The number counts from one, so 5 gives index 4 and 14 gives the last index,
                    // 13. An input of 0, 15 or a negative number gives −1 and is not then tried as
                    // a name.
                    index = number >= 1 && number <= Points.Length ? number - 1 : -1;
                }
                else
                {
                    // Spaces and hyphens become underscores to match IndexOfEnglishName's form, so
                    // top-center and Top Center both find Top Center at index 9.
                    index = IndexOfEnglishName(trimmed.Replace(' ', '_').Replace('-', '_'));
                }
            }
            bool found = index >= 0;
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapLayout.TryFindPoint:199", RuleLog.StatusSeconds, $"SnapLayout.TryFindPoint: returns {found}, index {index} - inputs (key={key})");
            }
            return found;
        }


        /// <summary>The index of the point whose English name, in the translation file's spelling, equals the given one — case-insensitively — or −1.</summary>
        private static int IndexOfEnglishName(string normalized)
        {
    int found = -1;
    for (int i = 0; found < 0 && i < Points.Length; i++)
    {
    // Only the stored English name has its spaces replaced here; the argument must already be
    // normalised, as TryFindPoint does.
    found = string.Equals(Points[i].EnglishName.Replace(' ', '_'), normalized, StringComparison.OrdinalIgnoreCase) ? i : -1;
    }
            if (RuleLog.IsOn())
            {
            ModLog.Every("SnapLayout.IndexOfEnglishName", RuleLog.StatusSeconds, $"SnapLayout.IndexOfEnglishName: returns {found} (normalized={normalized})");
            }
            return found;
        }

        /// <summary>
        /// Built once, when SnapLayout is first used; the indices used by ChestSnapPoints,
        /// TryFindPoint and the position arrays all refer to this order.
        /// </summary>
        internal static readonly SnapDef[] Points = Build();
    }
    /// <summary>
    /// Registers the English names of the snap points in the game's translation table,
    /// taken from <see cref="SnapLayout.Points"/>.
    /// </summary>
    internal static class SnapLocalization
    {
        /// <summary>Registers the points' English names under their token keys.</summary>
        internal static void Register()
        {
            Dictionary<string, string> english = new Dictionary<string, string>();
            foreach (SnapDef point in SnapLayout.Points)
            {
                // Keys are token keys, without the $ that the child objects' names carry.
                // Assigning through the indexer rather than Add means a repeated key would replace
                // its entry, though the 14 names here are distinct.
                english[point.TokenKey] = point.EnglishName;
            }
            // All the names go to Loc in one call, once the table is complete.
            Loc.Register(english);
            if (RuleLog.IsOn())
            {
            ModLog.Verbose($"SnapLocalization.Register: {english.Count} English snap point name(s) added");
            }
        }
    }
}
