/*
 * Measures a chest prefab in its own local space and turns that box into snap points. The box
 * comes from non-trigger colliders, falling back to meshes when none qualify. Opted-in prefabs
 * also stretch the collider box over their visible meshes. For those prefabs, SyncVisibleBox and
 * EnsureVisibleBox add or remove a child BoxCollider body box spanning what the player sees. Every
 * box change clears WearNTear's collider cache so the support test collects the colliders again.
 */
using System.Collections.Generic;
using ChestSnapping.Core;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Domain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Features.Snapping.Infrastructure;

internal static class ChestBounds
{
    /// <summary>
    /// Used both to find an existing body box and to ignore one that was deactivated for
    /// destruction.
    /// </summary>
    internal const string VisibleBoxName = "ChestSnapVisibleBox";
    
    /// <summary>
    /// Makes the missing-geometry warning fire once per prefab name.
    /// </summary>
    static readonly HashSet<string> WarnedPrefabs = new();
    
    /// <summary>Makes the visible-mesh body box agree with the prefab's setting: an
    /// inactive leftover is destroyed and the box ensured when wanted; otherwise an
    /// existing box is deactivated and destroyed, and the support colliders reset</summary>
    internal static void SyncVisibleBox(Transform root, string prefabName)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.SyncVisibleBox",
                message: $"ChestBounds.SyncVisibleBox(root={root}, prefabName={prefabName})");
        }

        var wanted = SnapAdjustments.VisibleBoundsOn(prefabName);
        var box = root.Find(VisibleBoxName);


        if (wanted)
        {
            // An inactive box is a leftover from the disable branch. Destroy only takes effect at
            // the end of the frame, so it is renamed and taken off the root so that neither
            // root.Find nor the collider measurement in EnsureVisibleBox sees it and a fresh box
            // can be made.
            if (box != null && !box.gameObject.activeSelf)
            {
                Object.Destroy(box.gameObject);
                box.name = "ChestSnapVisibleBoxOld";
                box.SetParent(null);
            }

            // An active box already present makes EnsureVisibleBox do nothing.
            EnsureVisibleBox(root, prefabName);
        }
        else if (box != null)
        {
            // Deactivating first makes CollectColliders ignore the box for the rest of this frame.
            // Resetting the cache makes WearNTear drop it too.
            box.gameObject.SetActive(false);
            Object.Destroy(box.gameObject);
            ResetSupportColliders(root);
        }

        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.SyncVisibleBox:done",
                message: $"ChestBounds.SyncVisibleBox: {prefabName} wants the visible box {wanted}, box " +
                    $"present {box != null}");
        }
    }

    /// <summary>The snap points in the root's local space, with the prefab's
    /// adjustments applied; false when the prefab has no colliders or meshes</summary>
    internal static bool TryComputePositions(Transform root, string prefabName, out Vector3[] positions)
    {
        positions = null;
        if (!TryGetLocalBounds(root, out var bounds))
        {
            if (WarnedPrefabs.Add(prefabName))
            {
                ModLog.Warn(
                    $"ChestBounds: no colliders or meshes found on '{prefabName}', cannot place snap points on it.");
            }
            if(RuleLog.IsOn())
            {
                ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.TryComputePositions:475",
                    message: $"ChestBounds.TryComputePositions: returns {positions != null} - inputs (root={root}, " +
                        $"prefabName={prefabName})");
            }



            return positions != null;
        }
        // A null adjustment from SnapAdjustments leaves the raw bounds in use.
        positions = ComputePositions(bounds, SnapAdjustments.Active(prefabName));
        if(RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.TryComputePositions:487",
                message: $"ChestBounds.TryComputePositions: returns {positions != null} - inputs (root={root}, " +
                    $"prefabName={prefabName})");
        }

        return positions != null;

    }
    
    /// <summary>Calculates the snap positions for the given bounds and adjustments</summary>
    internal static Vector3[] ComputePositions(Bounds bounds,  PrefabAdjust adj)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.ComputePositions",
                message: $"ChestBounds.ComputePositions(bounds={bounds}, adj={adj})");
        }

        var center = bounds.center;
        var extentValue = bounds.extents;
        if (adj != null)
        {
            // Example: a center of (0,0.5,0) with extents (1,0.5,0.5), Shift (0,0.1,0) and Grow
            // (0.1,0,0) gives a center of (0,0.6,0) and extents of (1.1,0.5,0.5).
            center += adj.Shift;
            // Vector3.Max clamps a negative Grow at zero per axis: an extent of 0.5 with Grow -0.7
            // becomes 0, not -0.2.
            extentValue = Vector3.Max(extentValue + adj.Grow, Vector3.zero);
        }
        var points = new Vector3[SnapLayout.Points.Length];
        for (int index = 0; index < points.Length; index++)
        {
            // Each layout point is the center plus the extents scaled per axis by its factor. With
            // the numbers above, a factor of (1,1,0) gives (1.1,1.1,0).
            var position = center + Vector3.Scale(extentValue, SnapLayout.Points[index].Factor);
            // Per-point deviations are keyed by layout index and are added after scaling, so Grow
            // does not change them.
            if (adj != null && adj.Points.TryGetValue(index, out var deviation))
            {
                position += deviation;
            }
            points[index] = position;
        }

        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.ComputePositions:246",
                message: $"ChestBounds.ComputePositions: returns {points}");
        }

        return points;

    }
    /// <summary>Calculates a bounding box around the given prefab, in its local space</summary>
    internal static bool TryGetLocalBounds(Transform root, out Bounds bounds)
    {
        if(RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.TryGetLocalBounds.settings",
                message: $"ChestBounds.TryGetLocalBounds(root={root}): measuring with the visible-mesh setting of the " +
                    "prefab");
        }

        // Null means no override, so the prefab's own visible-mesh setting decides.
        var result = TryGetLocalBounds(root, out bounds, null);
        if(RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.TryGetLocalBounds.settings:257",
                message: $"ChestBounds.TryGetLocalBounds: returns {result} for {root}");
        }
        return result;
        
    }
    
    /// <summary>Like the overload above; <paramref name="forceVisible"/>, when set,
    /// overrides the prefab's visible-mesh setting</summary>
    internal static bool TryGetLocalBounds(Transform root, out Bounds bounds, bool? forceVisible)
    {
        if(RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.TryGetLocalBounds",
                message: $"ChestBounds.TryGetLocalBounds(root={root}, forceVisible={forceVisible})");
        }

        bounds = default;
        var worldToRoot = root.worldToLocalMatrix;
        // Colliders take precedence. Meshes are measured only when no usable collider exists, and
        // visible meshes are added only on top of a collider box.
        bool found = CollectColliders(root, worldToRoot, ref bounds);
        if (!found)
        {
            found = CollectMeshes(root, worldToRoot, ref bounds);
        }
        else if ((forceVisible ?? SnapAdjustments.VisibleBoundsOn(
                     PrefabNames.StripClone(root.gameObject.name))))
        {
            // opted-in prefabs only: the collider box plus whatever the meshes stick out
            SnapBoundsMath.EncapsulateVisibleMeshes(root, worldToRoot, ref bounds, ref found);
        }

        if(RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.TryGetLocalBounds:290",
                message: $"ChestBounds.TryGetLocalBounds: returns {found} - inputs (root={root}, " +
                    $"forceVisible={forceVisible})");
        }

        return found;



    }
    
    static bool CollectColliders(Transform root, Matrix4x4 worldToRoot, ref Bounds bounds)
    {
        bool found = false;
        // Passing true includes colliders on inactive children.
        foreach (var collider in root.GetComponentsInChildren<Collider>(true))
        {
            // an own body box already deactivated for destruction does not count
            bool isInactiveOwnBox = collider != null && collider.gameObject.name == VisibleBoxName && !collider.gameObject.activeInHierarchy;
            if (collider == null || collider.isTrigger || isInactiveOwnBox
                || !SnapBoundsMath.TryGetColliderBox(collider, out var center, out var size))
            {
                continue;
            }

            // worldToRoot times the collider's localToWorld maps the collider's own box into root
            // space, so rotated or scaled children still land correctly.
            SnapBoundsMath.Encapsulate(ref bounds, ref found,
                worldToRoot * collider.transform.localToWorldMatrix, center, size);


        }
        if(RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.CollectColliders",
                message: $"ChestBounds.CollectColliders: returns {found} (root={root})");
        }
        return found;



    }
    
    static bool CollectMeshes(Transform root, Matrix4x4 worldToRoot, ref Bounds bounds)
    {
        bool found = false;
        foreach (var meshFilter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = meshFilter.sharedMesh;
            // A MeshFilter without a mesh is skipped too.
            if (mesh == null || meshFilter.gameObject.name == SnapMarkers.MarkerName) // the mod's own markers do not count
                continue;
            SnapBoundsMath.Encapsulate(ref bounds, ref found,
                worldToRoot * meshFilter.transform.localToWorldMatrix,
                mesh.bounds.center, mesh.bounds.size);
        }

        if(RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.CollectMeshes",
                message: $"ChestBounds.CollectMeshes: returns {found} (root={root})");
        }
        return found;

    }

    /// <summary>Adds one body box spanning the colliders and visible meshes when the
    /// prefab opts in, has no box yet, and its meshes stick out past its colliders or
    /// none of its colliders lies on a piece layer. The box takes the first collider's
    /// layer when some collider is on a piece layer, else the `piece` layer</summary>
    internal static void EnsureVisibleBox(Transform root, string prefabName)
    {
        var allBounds = default(Bounds);
        int boxLayer = 0;
        bool onSnapLayer = false;
        // The expensive measurement only runs for opted-in prefabs that have no box yet.
        var measured = SnapAdjustments.VisibleBoundsOn(prefabName) &&
            root.Find(VisibleBoxName) == null && MeasureSolid(root, out allBounds, out boxLayer, out onSnapLayer);
        if(measured)
        {
            
            // The visible extension works on a copy, so allBounds stays the pure collider box for
            // SticksOut.
            var atDisplay = allBounds;
            bool found = true;
            SnapBoundsMath.EncapsulateVisibleMeshes(root, root.worldToLocalMatrix,
                ref atDisplay, ref found);
            // A box is also added when nothing sticks out but no collider is on a piece layer, so
            // the chest gains a collider on one.
            if(SticksOut(atDisplay, allBounds) || !onSnapLayer)
            {
                AddBodyBox(root, prefabName, atDisplay,
                    onSnapLayer ? boxLayer : LayerMask.NameToLayer("piece"));

            }
        
        }
                
        if(RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.EnsureVisibleBox:669",
                message: $"ChestBounds.EnsureVisibleBox: returns - inputs (root={root}, prefabName={prefabName}, " +
                    $"measured={measured})");
        }

    }

    /// <summary>The union box of every non-trigger collider under the root, in its local
    /// space, plus the layer of the first such collider and whether any of them lies on
    /// a piece layer. False for none</summary>
    static bool MeasureSolid(Transform root, out Bounds solid, out int layer, out bool onSnapLayer)
    {
        solid = default;
        bool found = false;
        // The root's layer is only a default; the first usable collider replaces it.
        layer = root.gameObject.layer;
        int solidMask = LayerMask.GetMask("piece", "piece_nonsolid");
        onSnapLayer = false;

        var worldToRoot = root.worldToLocalMatrix;
        var colliders = root.GetComponentsInChildren<Collider>(true);
        foreach (var collider in colliders)
        {
            if (collider == null || collider.isTrigger
                || !SnapBoundsMath.TryGetColliderBox(collider, out var center, out var size))
            {
                continue;
            }

            layer = found ? layer : collider.gameObject.layer;
            // Example: a collider on the piece layer has its bit set in solidMask, which makes
            // onSnapLayer true for good.
            onSnapLayer = onSnapLayer || (solidMask & (1 << collider.gameObject.layer)) != 0;
            SnapBoundsMath.Encapsulate(ref solid, ref found,
                worldToRoot * collider.transform.localToWorldMatrix, center, size);
        }

        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.MeasureSolid",
                message: $"ChestBounds.MeasureSolid: returns {found} (layer={layer}, onSnapLayer={onSnapLayer})");
        }


        return found;
    }

    /// <summary>Whether `all` pokes more than 8 cm past `solid` on any side; smaller
    /// overhangs do not get a body box</summary>
    static bool SticksOut(Bounds all, Bounds solid)
    {
        var over = all.max - solid.max;
        var under = solid.min - all.min;
        // This takes the largest overhang on any of the six faces. Example: all.max.y of 1.10
        // against solid.max.y of 1.00 gives 0.10, which is over 0.08, so the result is true.
        var worst = Mathf.Max(Mathf.Max(over.x, over.y, over.z), Mathf.Max(under.x, under.y, under.z));
        
        var result = worst > 0.08f;
        
        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.SticksOut",
                message: $"ChestBounds.SticksOut: returns {result} (over={over}, under={under})");
        }
        return result;


    }
    
    static void AddBodyBox(Transform root, string prefabName, Bounds all, int layer)
    {
        var box = new GameObject(VisibleBoxName) { layer = layer };
        // A new GameObject sits at the world origin. Parenting with worldPositionStays false gives
        // it an identity local transform, so the root-space bounds can be used as center and size
        // directly.
        box.transform.SetParent(root, false);

        var boxCollider = box.AddComponent<BoxCollider>();
        boxCollider.center = all.center;
        boxCollider.size = all.size;
        // Without this, WearNTear keeps its old collider list and the support test never sees the
        // new box.
        ResetSupportColliders(root);

        ModLog.Verbose($"ChestBounds: {prefabName} has a collider smaller than the chest you see - added a body box {all.size:0.00}");
    }
    /// <summary>Clears WearNTear's cached colliders so its support test collects them
    /// again and picks up a body box change</summary>
    internal static void ResetSupportColliders(Transform root)
    {
        if(RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestBounds.ResetSupportColliders",
                message: $"ChestBounds.ResetSupportColliders(root={root})");
        }
        // A root without a WearNTear is left untouched.
        var wear = root.GetComponent<WearNTear>();
        if (wear != null)
        {
            // Traverse writes the private m_colliders field by name.
            Traverse.Create(wear).Field("m_colliders").SetValue(null);
        }
    }

}
