using System;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping
{
    /// <summary>
    /// Adds the snap points to any chest-like piece, and builds them relative to that piece's
    /// own collider. Because they sit inside the piece's own hierarchy they move, rotate and
    /// scale with it, so a chest scaled up gets snap points that are still on its corners.
    /// </summary>
    internal static class ChestSnapPoints
    {
        /// <summary>
        /// Every point is created with this tag. RemovePoints clears it before destroying a point.
        /// </summary>
        private const string SnapTag = "snappoint";
        /// <summary>
        /// Must equal the start of every SnapDef.ObjectName ("$" + "chestsnap_..."). CountPoints
        /// and PointIndex recognise the points only by this prefix.
        /// </summary>
        private const string NamePrefix = "$chestsnap_";

        /// <summary>Name of the box this mod adds, so a later pass finds it instead of adding another.</summary>
        private const string VisibleBoxName = "ChestSnapVisibleBox";

        /// <summary>
        /// Holds prefab names, not instances, so each prefab warns at most once no matter how many
        /// copies are placed.
        /// </summary>
        private static readonly HashSet<string> WarnedPrefabs = new HashSet<string>();

        /// <summary>
        /// Decision table: wanted and absent adds the points, and refresh does not matter there.
        /// Wanted and present moves them only when refresh is set. Not wanted but present removes
        /// them.
        /// </summary>
        internal static void Apply(Piece piece, bool refresh = false)
        {
            if (piece == null)
            {
                return;
            }

            try
            {
                string prefabName = GetPrefabName(piece.gameObject);
                bool wants = Wants(piece.gameObject);
                bool has = HasPoints(piece.transform);

                if (wants && !has)
                {
                    AddPoints(piece.transform, prefabName);
                    ModLog.Verbose("ChestSnapPoints: added snap points to " + prefabName);
                }
                else if (wants && refresh)
                {
                    Reposition(piece.transform, prefabName);
                }
                else if (!wants && has)
                {
                    RemovePoints(piece.transform);
                    ModLog.Verbose("ChestSnapPoints: removed snap points from " + prefabName);
                }

                // Keep the optional connector markers in step with what was just decided.
                if (wants && SnapMarkers.Enabled)
                {
                    // Markers are only added here. Turning them off is handled by
                    // SnapMarkers.SetEnabled, which walks every piece.
                    SnapMarkers.Sync(piece.transform);
                }
            }
            catch (Exception e)
            {
                // Never throw out of a Piece.Awake postfix - it would abort piece setup.
                ModLog.Warn("ChestSnapPoints: could not update snap points on " + piece.name + ": " + e);
            }
        }

        /// <summary>Re-creates the points on every piece so size changes take effect.</summary>
        internal static void RefreshAll()
        {
            // This overload skips inactive objects, so pieces that are currently inactive keep
            // their old positions.
            Piece[] pieces = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None);
            for (int i = 0; i < pieces.Length; i++)
            {
                Apply(pieces[i], refresh: true);
            }
        }

        /// <summary>Does this piece get snap points?</summary>
        internal static bool Wants(GameObject go)
        {
            return Source(go) != null;
        }

        /// <summary>"default", "extra", "api" or "auto" when snapping applies, otherwise null.</summary>
        internal static string Source(GameObject go)
        {
            // With snapping off nothing wants points, so the next Apply on a piece removes its
            // points.
            if (!ModSettings.PrefabsOn)
            {
                return null;
            }

            return Kind(go);
        }

        /// <summary>Is this a chest/pot? Includes container snapping off, so the range widening still applies.</summary>
        internal static bool IsChest(GameObject go)
        {
            return Kind(go) != null;
        }

        /// <summary>
        /// Excluded is checked first, so it beats the extra, default, api and auto sources alike.
        /// ExtraSet must come before Included because Included already holds every extra name;
        /// swapped, "extra" would never be returned.
        /// </summary>
        private static string Kind(GameObject go)
        {
            string name = GetPrefabName(go);
            if (PrefabSets.Excluded.Contains(name))
            {
                return null;
            }

            if (PrefabSets.ExtraSet.Contains(name))
            {
                return "extra";
            }

            if (PrefabSets.Included.Contains(name))
            {
                return "default";
            }

            if (ChestSnappingApi.Contains(name))
            {
                return "api";
            }

            // Auto-detect is only reached for names that are in none of the lists.
            if (ModSettings.AutoDetectContainers.Value && IsPlainContainer(go))
            {
                return "auto";
            }

            return null;
        }

        internal static bool IsPlainContainer(GameObject go)
        {
            // Keeps out containers that belong to a Ship or a Vagon.
            return go.GetComponent<Container>() != null
                   && go.GetComponent<Ship>() == null
                   && go.GetComponent<Vagon>() == null;
        }

        internal static string GetPrefabName(GameObject go)
        {
            return PrefabNames.StripClone(go.name);
        }

        internal static bool HasPoints(Transform root)
        {
            return CountPoints(root) > 0;
        }

        internal static int CountPoints(Transform root)
        {
            int count = 0;
            for (int i = 0; i < root.childCount; i++)
            {
                if (root.GetChild(i).name.StartsWith(NamePrefix, StringComparison.Ordinal))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>Index into SnapLayout.Points parsed from the object name, or -1.</summary>
        internal static int PointIndex(Transform t)
        {
            if (!t.name.StartsWith(NamePrefix, StringComparison.Ordinal))
            {
                return -1;
            }
            // Only a full name match counts. A name with the prefix but an unknown suffix gives
            // -1.
            return SnapLayout.IndexOfObjectName(t.name);
        }

        private static void AddPoints(Transform root, string prefabName)
        {
            // The body box first, so the positions are computed against the enlarged collider
            // rather than the prefab's small one.
            EnsureVisibleBox(root, prefabName);

            Vector3[] positions;
            if (!TryComputePositions(root, prefabName, out positions))
            {
                return;
            }

            // positions has one entry per SnapLayout point, in the same order. The index is
            // therefore also the name, which is how Reposition finds each point again.
            for (int i = 0; i < SnapLayout.Points.Length; i++)
            {
                GameObject go = new GameObject(SnapLayout.Points[i].ObjectName) { tag = SnapTag };
                Transform t = go.transform;
                // worldPositionStays false, so the localPosition below is in the root's local
                // space, the space TryGetLocalBounds measures in.
                t.SetParent(root, false);
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one; // never inherit the host's scale
                t.localPosition = positions[i];
            }
        }

        private static void Reposition(Transform root, string prefabName)
        {
            Vector3[] positions;
            if (!TryComputePositions(root, prefabName, out positions))
            {
                return;
            }

            // Points are matched by name, not by child order, so other children in between are
            // skipped.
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

        private static void RemovePoints(Transform root)
        {
            // Walks backwards so the indices still ahead stay valid even if a child leaves the
            // list during the loop.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform t = root.GetChild(i);
                if (t.name == VisibleBoxName)
                {
                    UnityEngine.Object.Destroy(t.gameObject);
                    // Back to the prefab's own (smaller) collider.
                    ResetSupportColliders(root);
                    continue;
                }

                if (!t.name.StartsWith(NamePrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // Untag first so an already-active selection indicator goes away immediately
                // instead of waiting for the destroy to land.
                t.gameObject.tag = "Untagged";
                UnityEngine.Object.Destroy(t.gameObject);
            }
        }

        /// <summary>
        /// Computes the 14 positions in the root's local space. Returns false when the prefab
        /// has nothing to measure - the points are then left off rather than guessed at.
        /// </summary>
        private static bool TryComputePositions(Transform root, string prefabName, out Vector3[] positions)
        {
            positions = null;

            Bounds bounds;
            if (!TryGetLocalBounds(root, out bounds))
            {
                // HashSet.Add returns false for a name already warned about.
                if (WarnedPrefabs.Add(prefabName))
                {
                    ModLog.Warn("ChestSnapPoints: no colliders or meshes found on '" + prefabName
                                + "', cannot place snap points on it.");
                }
                return false;
            }

            // Active may give null. ComputePositions then uses the plain bounds.
            positions = ComputePositions(bounds, SnapAdjustments.Active(prefabName));
            return true;
        }

        /// <summary>Centre = bbox centre; a corner sits on every plane at once, an edge centre between two.</summary>
        internal static Vector3[] ComputePositions(Bounds bounds, PrefabAdjust adj)
        {
            // Example: centre (0, 0.5, 0), extents (1, 0.5, 0.5), Grow (0.1, 0, 0). ext becomes
            // (1.1, 0.5, 0.5), and "Top Front Right" with factor (1, 1, 1) lands at (1.1, 1.0,
            // 0.5).
            Vector3 centre = bounds.center;
            Vector3 ext = bounds.extents;

            if (adj != null)
            {
                centre += adj.Shift;
                // The clamp means a negative Grow larger than the extent collapses that axis onto
                // the centre instead of flipping the corners over.
                ext = Vector3.Max(ext + adj.Grow, Vector3.zero);
            }

            var output = new Vector3[SnapLayout.Points.Length];
            for (int i = 0; i < output.Length; i++)
            {
                Vector3 p = centre + Vector3.Scale(ext, SnapLayout.Points[i].Factor);
                Vector3 extra;
                // Per-point offsets are keyed by the 0-based layout index and are added after the
                // scaling.
                if (adj != null && adj.Points.TryGetValue(i, out extra))
                {
                    p += extra;
                }
                output[i] = p;
            }
            return output;
        }

        /// <summary>
        /// Bounding box of the colliders belonging to the placed chest, measured in the root's
        /// own local space. Falls back to meshes when there are no colliders at all.
        /// </summary>
        internal static bool TryGetLocalBounds(Transform root, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;
            // The points are children of root, so their positions must be in root-local space.
            // Root scale and rotation are then applied to them by the hierarchy.
            Matrix4x4 worldToLocal = root.worldToLocalMatrix;

            // Inactive children are included, so a collider that is switched off still counts
            // toward the size.
            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider col = colliders[i];
                // Triggers are not part of the solid body and would inflate the box.
                if (col == null || col.isTrigger)
                {
                    continue;
                }

                Vector3 center;
                Vector3 size;
                if (!TryGetColliderBox(col, out center, out size))
                {
                    continue;
                }

                // Maps the collider's local space into root space. Each of its 8 corners is
                // transformed, so a rotated collider still yields an axis-aligned box in root
                // space.
                Matrix4x4 m = worldToLocal * col.transform.localToWorldMatrix;
                Encapsulate(ref bounds, ref found, m, center, size);
            }

            if (found)
            {
                // The collider gives the base rectangle, which is what support and the shortest
                // snap points need. The visible mesh adds the volume the thumbnail shows, so the
                // top/side mid points reach the top and wall rather than stopping inside it.
                if (ModSettings.VisibleBounds != null && ModSettings.VisibleBounds.Value)
                {
                    // Runs only when colliders were found. Any body box added by EnsureVisibleBox
                    // is itself a collider and is already counted above.
                    EncapsulateVisibleMeshes(root, worldToLocal, ref bounds, ref found);
                }

                return true;
            }

            // No colliders at all: measure the meshes instead.
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter mf = filters[i];
                // Markers sit on the points. Measuring them would push the points outward on every
                // refresh.
                if (mf.gameObject.name == SnapMarkers.MarkerName)
                {
                    continue;
                }

                Mesh mesh = mf.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }
                Matrix4x4 m = worldToLocal * mf.transform.localToWorldMatrix;
                Encapsulate(ref bounds, ref found, m, mesh.bounds.center, mesh.bounds.size);
            }

            return found;
        }

        /// <summary>
        /// Grows the bounds by the enabled, active, visible meshes of the piece, leaving out
        /// the snap markers and any open-lid mesh.
        /// </summary>
        private static void EncapsulateVisibleMeshes(Transform root, Matrix4x4 worldToRoot,
            ref Bounds bounds, ref bool found)
        {
            MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer r = renderers[i];
                if (r == null || !r.enabled || r.gameObject.name == SnapMarkers.MarkerName
                    || r.gameObject.name.IndexOf("open", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Open-lid mesh: it would make the points float over the closed top.
                    continue;
                }

                bool active = true;
                // Checks activeSelf up to and including root only. activeInHierarchy would also
                // depend on objects above the piece.
                for (Transform t = r.transform; t != null && t != root.parent; t = t.parent)
                {
                    if (!t.gameObject.activeSelf) { active = false; break; }
                }
                if (!active)
                {
                    continue;
                }

                // Only a MeshFilter on the renderer's own object is used.
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                Matrix4x4 m = worldToRoot * mf.transform.localToWorldMatrix;
                Encapsulate(ref bounds, ref found, m, mf.sharedMesh.bounds.center, mf.sharedMesh.bounds.size);
            }
        }

        /// <summary>
        /// Opt-in: add ONE body box covering the whole visible chest, when the existing
        /// collider leaves the visible model outside it or sits on a non-piece layer.
        /// The prefab's own colliders stay exactly where they are.
        /// </summary>
        private static void EnsureVisibleBox(Transform root, string prefabName)
        {
            if (ModSettings.VisibleBounds == null || !ModSettings.VisibleBounds.Value)
            {
                return;
            }

            // Added once. Re-running would read the box's own collider and grow it again.
            if (root.Find(VisibleBoxName) != null)
            {
                return;
            }

            Bounds collider = default(Bounds);
            bool hasCollider = false;
            int layer = root.gameObject.layer;
            // Layers counted as solid for the piece. Without one of them the box is forced onto
            // "piece".
            int solidMask = LayerMask.GetMask("piece", "piece_nonsolid");
            bool isSolid = false;
            Matrix4x4 w2r = root.worldToLocalMatrix;

            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider col = colliders[i];
                if (col == null || col.isTrigger)
                {
                    continue;
                }
                Vector3 center;
                Vector3 size;
                if (!TryGetColliderBox(col, out center, out size))
                {
                    continue;
                }
                if (!hasCollider)
                {
                    // The box takes the layer of the prefab's first collider.
                    layer = col.gameObject.layer;
                }
                // Bit test: layer n is bit 1 << n of the mask.
                if ((solidMask & (1 << col.gameObject.layer)) != 0)
                {
                    isSolid = true;
                }

                Encapsulate(ref collider, ref hasCollider, w2r * col.transform.localToWorldMatrix, center, size);
            }
            if (!hasCollider)
            {
                return;
            }

            // Only enlarge when the existing collider leaves the visible chest outside it.
            Bounds v = collider;
            // v starts as the collider box, so it can only grow. vFound is true so the first mesh
            // corner extends it rather than replacing it.
            bool vFound = true;
            EncapsulateVisibleMeshes(root, w2r, ref v, ref vFound);
            // 0.08 is a tolerance in root-local units. Example: collider top 1.00 and mesh top
            // 1.05 is within it, so a solid piece gets no box.
            bool needs = v.max.x > collider.max.x + 0.08f || v.max.y > collider.max.y + 0.08f
                         || v.max.z > collider.max.z + 0.08f || v.min.x < collider.min.x - 0.08f
                         || v.min.y < collider.min.y - 0.08f || v.min.z < collider.min.z - 0.08f;

            // A box is added when the mesh sticks out, or when no collider is on a solid layer.
            if (!needs && isSolid)
            {
                return;
            }
            if (!isSolid)
            {
                layer = LayerMask.NameToLayer("piece");
            }

            // This name is what the root.Find guard above and RemovePoints look for.
            GameObject go = new GameObject(VisibleBoxName) { layer = layer };
            go.transform.SetParent(root, false);
            BoxCollider box = go.AddComponent<BoxCollider>();
            // The box object keeps an identity local transform under root, so these root-space
            // values apply as they are.
            box.center = v.center;
            box.size = v.size;

            // WearNTear has to rebuild its collider list so the new box is included.
            ResetSupportColliders(root);

            ModLog.Verbose("ChestSnapPoints: " + prefabName + " has a collider smaller than the chest you see - added a body box " + v.size.ToString("0.00"));
        }

        /// <summary>
        /// Make the piece rebuild its support collider list from scratch, so an added or
        /// removed body box is taken into account.
        /// </summary>
        private static void ResetSupportColliders(Transform root)
        {
            WearNTear wnt = root.GetComponent<WearNTear>();
            if (wnt != null)
            {
                Traverse.Create(wnt).Field("m_colliders").SetValue(null);
            }
        }

        /// <summary>
        /// Read one collider as its box, in that collider's own local space. Capsule and
        /// sphere are converted so that every collider is measured the same way.
        /// </summary>
        private static bool TryGetColliderBox(Collider col, out Vector3 center, out Vector3 size)
        {
            BoxCollider box = col as BoxCollider;
            if (box != null)
            {
                center = box.center;
                size = box.size;
                return true;
            }

            SphereCollider sphere = col as SphereCollider;
            if (sphere != null)
            {
                center = sphere.center;
                // A sphere is measured as a cube with side 2r.
                size = Vector3.one * (sphere.radius * 2.0f);
                return true;
            }

            CapsuleCollider capsule = col as CapsuleCollider;
            if (capsule != null)
            {
                float diameter = capsule.radius * 2.0f;
                // height includes the caps. Max covers a capsule shorter than its diameter: r 0.5
                // and height 0.6 give length 1.0. direction 0/1/2 is the X/Y/Z axis.
                float length = Mathf.Max(capsule.height, diameter);
                center = capsule.center;
                if (capsule.direction == 0)
                {
                    size = new Vector3(length, diameter, diameter);
                }
                else if (capsule.direction == 1)
                {
                    size = new Vector3(diameter, length, diameter);
                }
                else
                {
                    size = new Vector3(diameter, diameter, length);
                }
                return true;
            }

            // A mesh collider only has its mesh bounds to offer.
            MeshCollider mc = col as MeshCollider;
            if (mc != null && mc.sharedMesh != null)
            {
                center = mc.sharedMesh.bounds.center;
                size = mc.sharedMesh.bounds.size;
                return true;
            }

            // Any other collider type is reported as unmeasurable and skipped by the callers.
            center = Vector3.zero;
            size = Vector3.zero;
            return false;
        }

        private static void Encapsulate(ref Bounds bounds, ref bool found, Matrix4x4 m, Vector3 center, Vector3 size)
        {
            // Bit 0, 1 and 2 of i pick the sign on x, y and z. i = 0 is (-,-,-) and i = 7 is
            // (+,+,+).
            Vector3 ext = size * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + new Vector3(
                    (i & 1) == 0 ? -ext.x : ext.x,
                    (i & 2) == 0 ? -ext.y : ext.y,
                    (i & 4) == 0 ? -ext.z : ext.z);
                Vector3 p = m.MultiplyPoint3x4(corner);
                if (!found)
                {
                    // The first corner starts a zero-size box, so the default Bounds at the origin
                    // never gets included.
                    bounds = new Bounds(p, Vector3.zero);
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(p);
                }
            }
        }
    }
}
