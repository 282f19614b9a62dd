/*
 * Shows or hides small sphere markers on the snap points of chest pieces. SetEnabled stores the
 * flag and calls Sync on every scene Piece that has snap points; ChestSnapPoints.Apply also calls
 * Sync. Sync visits each child whose name parses to a point index. It adds a marker when markers
 * are enabled and none exists, and destroys the marker when they are disabled. The sphere mesh and
 * two materials are built on the first marker and shared by all later ones.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ChestSnapping
{
    /// <summary>
    /// Optional per-point markers, two colours so corners stand out:
    ///   corners (indices 0-7)   gold     (1, 0.85, 0.1)
    ///   mid-points (indices 8+) cyan     (0.2, 0.9, 1)
    /// </summary>
    internal static class SnapMarkers
    {
        /// <summary>
        /// ChestSnapPoints skips objects with this name when measuring meshes, so the markers never
        /// enlarge the bounds used to place the points.
        /// </summary>
        internal const string MarkerName = "chestsnap_marker";
        /// <summary>
        /// A primitive sphere is one unit across, so this scale makes each marker 0.1 units across
        /// in the snap point's space.
        /// </summary>
        private const float MarkerSize = 0.1f;

        private static Mesh _sphere;
        private static Material _cornerMaterial;
        private static Material _faceMaterial;

        internal static bool Enabled { get; private set; }

        internal static void SetEnabled(bool on)
        {
            Enabled = on;
            Piece[] pieces = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None);
            for (int i = 0; i < pieces.Length; i++)
            {
                if (ChestSnapPoints.HasPoints(pieces[i].transform))
                {
                    Sync(pieces[i].transform);
                }
            }
        }

        internal static void Sync(Transform chest)
        {
            for (int i = 0; i < chest.childCount; i++)
            {
                Transform point = chest.GetChild(i);
                int index = ChestSnapPoints.PointIndex(point);
                if (index < 0)
                {
                    continue;
                }

                Transform existing = point.Find(MarkerName);
                // Because of the existence check, calling Sync repeatedly never stacks a second
                // marker on a point.
                if (Enabled && existing == null)
                {
                    // The layout lists the 8 corners first, so indices 0 to 7 get the gold corner
                    // material and 8 to 13 get the cyan face material.
                    CreateMarker(point, index < 8);
                }
                else if (!Enabled && existing != null)
                {
                    Object.Destroy(existing.gameObject);
                }
            }
        }

        private static void CreateMarker(Transform point, bool isCorner)
        {
            EnsureAssets();

            GameObject go = new GameObject(MarkerName);
            Transform t = go.transform;
            t.SetParent(point, false);
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one * MarkerSize;

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _sphere;

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = isCorner ? _cornerMaterial : _faceMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        private static void EnsureAssets()
        {
            // All three assets are assigned together, so the mesh alone shows whether they exist.
            if (_sphere != null)
            {
                return;
            }

            // The mesh is borrowed from a throwaway primitive, which is destroyed at once so no
            // extra sphere or collider lingers in the scene.
            GameObject temp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _sphere = temp.GetComponent<MeshFilter>().sharedMesh;
            Material fallback = temp.GetComponent<MeshRenderer>().sharedMaterial;
            Object.DestroyImmediate(temp);

            _cornerMaterial = MakeMaterial(new Color(1f, 0.85f, 0.1f, 1f), fallback);
            _faceMaterial = MakeMaterial(new Color(0.2f, 0.9f, 1f, 1f), fallback);
        }

        private static Material MakeMaterial(Color color, Material fallback)
        {
            // Tries Sprites/Default, then Unlit/Color, and finally copies the primitive's own
            // material when neither shader is found.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }

            Material m = shader != null ? new Material(shader) : new Material(fallback);
            m.color = color;
            return m;
        }
    }
}
