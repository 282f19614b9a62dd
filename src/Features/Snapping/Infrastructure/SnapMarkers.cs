/*
 * Adds or removes small sphere markers under a chest's snap-point children, one per point, so the
 * points can be seen in the world. SetEnabled stores the shared on/off state and walks the scene's
 * pieces. Sync brings one chest's point children in line with that state, creating a marker where
 * one is wanted and missing and destroying one where it is not wanted. Marker creation goes
 * through EnsureAssets, which builds one sphere mesh and two materials the first time and shares
 * them with every later marker.
 */
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Features.Snapping.Infrastructure {
    /// <summary>
    /// Optional little spheres on the chest's snap points - the corner points in one colour, the face
    /// points in another - so the points can be seen. They are children of the point objects, so they
    /// move with the points.
    /// </summary>
    internal static class SnapMarkers {
        /// <summary>The number of corner points; they come first in the point order.</summary>
        private const int CornerPoints = 8;

        /// <summary>Name of the marker children, so an update can recognise (and not add twice) them.</summary>
        internal const string MarkerName = "chestsnap_marker";

        /// <summary>The marker size.</summary>
        private const float MarkerSize = 0.1f;

        /// <summary>
        /// The state Sync compares each point against; false until SetEnabled first stores a value.
        /// </summary>
        internal static bool Enabled { get; private set; }

        /// <summary>
        /// Switch the marker effect and update every chest in the scene that carries snap points.
        /// </summary>
        internal static void SetEnabled(bool on) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("SnapMarkers.SetEnabled(on=" + on + ")");
            }
            // Stored before the walk, because each Sync below reads it.
            Enabled = on;
            // Only pieces that carry snap points are synced; the scene's other pieces are passed
            // over.
            foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)) {
                if (ChestSnapPoints.HasPoints(piece.transform)) {
                    Sync(piece.transform);
                }
            }
        }

        /// <summary>
        /// Add or remove the markers to match the chest's points and the current setting.
        /// </summary>
        internal static void Sync(Transform chest) {
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapMarkers.Sync", RuleLog.StatusSeconds, "SnapMarkers.Sync(chest=" + chest + ")");
            }
            for (int i = 0; i < chest.childCount; i++) {
                Transform child = chest.GetChild(i);
                int point = ChestSnapPoints.PointIndex(child);
                // A negative index marks a child that is not a snap point, so it is left as it is.
                if (point < 0) {
                    continue;
                }
                // Looking the marker up by its fixed name makes Sync repeatable: a second call
                // with the same setting finds the marker and neither adds nor removes anything.
                Transform marker = child.Find(MarkerName);
                if (Enabled && marker == null) {
                    // Indexes below 8 are corners, so point 3 gets the corner material and point
                    // 10 the face material.
                    CreateMarker(child, point < CornerPoints);
                } else if (!Enabled && marker != null) {
                    // Destroy takes effect at the end of the frame, not at once.
                    UnityEngine.Object.Destroy(marker.gameObject);
                }
            }
        }

        private static void CreateMarker(Transform point, bool isCorner) {
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapMarkers.CreateMarker", RuleLog.StatusSeconds, "SnapMarkers.CreateMarker(point=" + point + ", isCorner=" + isCorner + ")");
            }
            EnsureAssets();
            GameObject markerObject = new GameObject(MarkerName);
            Transform marker = markerObject.transform;
            // Parenting with worldPositionStays false and zeroing the local pose puts the sphere
            // on the point's origin, so it moves with the point.
            marker.SetParent(point, false);
            marker.localPosition = Vector3.zero;
            marker.localRotation = Quaternion.identity;
            // The primitive sphere is 1 unit across, so a scale of 0.1 gives a marker 0.1 units
            // across under an unscaled point; the point's own scale multiplies in.
            marker.localScale = UnityEngine.Vector3.one * MarkerSize;
            markerObject.AddComponent<MeshFilter>().sharedMesh = _sphere;
            MeshRenderer renderer = markerObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = isCorner ? _cornerMaterial : _faceMaterial;
            // Markers cast and receive no shadows, so they don't darken the chest or the pieces
            // around it.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Shared by every marker. It stays null until EnsureAssets first runs, and EnsureAssets
        /// uses that null as its build-once test.
        /// </summary>
        private static Mesh _sphere;
        private static Material _cornerMaterial;

        /// <summary>The one colour shared by all face points.</summary>
        private static Material _faceMaterial;

        private static void EnsureAssets() {
            // All three assets are set together below, so a set mesh means the materials exist
            // too.
            if (_sphere != null) {
                if (RuleLog.IsOn()) {
                    ModLog.Every("SnapMarkers.EnsureAssets:83", RuleLog.StatusSeconds, "SnapMarkers.EnsureAssets: already made (sphere " + _sphere.name + ")");
                }
                if (RuleLog.IsOn()) {
                    ModLog.Every("SnapMarkers.EnsureAssets:110", RuleLog.StatusSeconds, "SnapMarkers.EnsureAssets: returns - assets made, sphere " + _sphere?.name);
                }
                return;
            }
            // A temporary primitive supplies the built-in sphere mesh and a default material.
            // DestroyImmediate removes the primitive at once so it never shows or collides, while
            // the shared mesh it referenced stays usable.
            GameObject source = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _sphere = source.GetComponent<MeshFilter>().sharedMesh;
            Material template = source.GetComponent<MeshRenderer>().sharedMaterial;
            UnityEngine.Object.DestroyImmediate(source);
            _cornerMaterial = MakeMaterial(new Color(1f, 0.85f, 0.1f), template);
            _faceMaterial = MakeMaterial(new Color(0.2f, 0.9f, 1f), template);
        }

        /// <summary>An unlit material of this colour, so it shows in dark corners as well as in daylight.</summary>
        private static Material MakeMaterial(Color color, Material fallback) {
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapMarkers.MakeMaterial", RuleLog.StatusSeconds, "SnapMarkers.MakeMaterial(color=" + color + ", fallback=" + fallback + ")");
            }
            // Shader.Find returns null for a shader that isn't present, so two unlit shaders are
            // tried in turn. Only when both are missing is the primitive's material copied and
            // given the colour.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) {
                shader = Shader.Find("Unlit/Color");
            }
            Material material = shader != null ? new Material(shader) : new Material(fallback);
            material.color = color;
            if (RuleLog.IsOn()) {
                ModLog.Every("SnapMarkers.MakeMaterial:105", RuleLog.StatusSeconds, "SnapMarkers.MakeMaterial: returns " + material);
            }
            return material;
        }
    }
}
