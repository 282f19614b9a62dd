// Stand-in for Unity's physics (UnityEngine.PhysicsModule is not served by any registry). Each collider
// is a box in its object's local space; rays and overlaps are tested against those boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        // World-space box around the collider.
        public Bounds bounds
        {
            get
            {
                var m = transform.localToWorldMatrix;
                Bounds local = LocalBox, world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox
        {
            get
            {
                var size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : base.LocalBox;
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class LayerMask
    {
        // Layer names of the game, by index.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
            "character_net", "character_noenv", "vehicle", "", "", "smoke"
        };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static IEnumerable<Collider> Live(int mask) => GameObject.Scene
            .Where(g => g.activeInHierarchy && (mask & 1 << g.layer) != 0)
            .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Live(layerMask))
            {
                // The ray is taken into the collider's space, where its box is axis-aligned; the ray
                // parameter is the same in both spaces because the direction is mapped, not normalised.
                var toLocal = c.transform.worldToLocalMatrix;
                Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(dir);
                Bounds box = c.LocalBox;
                float near = 0f, far = maxDistance;
                int axisHit = -1;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    if (Math.Abs(d[a]) < 1e-8f) { miss = o[a] < box.min[a] || o[a] > box.max[a]; continue; }
                    float t1 = (box.min[a] - o[a]) / d[a], t2 = (box.max[a] - o[a]) / d[a];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > near) { near = t1; axisHit = a; }
                    far = Math.Min(far, t2);
                    miss = near > far;
                }
                if (miss) continue;
                var n = Vector3.zero;
                if (axisHit >= 0) n[axisHit] = d[axisHit] > 0 ? -1 : 1;
                hits.Add(new RaycastHit { collider = c, distance = near, point = origin + dir * near, normal = c.transform.rotation * n });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers) =>
            Live(layerMask).Where(c => Vector3.Distance(c.bounds.ClosestPoint(position), position) <= radius).ToArray();

        // Overlap of the two colliders' world boxes at the given poses: the shortest push that separates A from B.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Bounds a = Posed(colliderA, positionA, rotationA), b = Posed(colliderB, positionB, rotationB);
            direction = Vector3.zero;
            distance = 0f;
            if (!a.Intersects(b)) return false;
            distance = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                float up = b.max[axis] - a.min[axis], down = a.max[axis] - b.min[axis];
                float push = Math.Min(up, down);
                if (push >= distance) continue;
                distance = push;
                direction = Vector3.zero;
                direction[axis] = up < down ? 1 : -1;
            }
            return distance > 0f;
        }

        private static Bounds Posed(Collider c, Vector3 position, Quaternion rotation)
        {
            var t = c.transform;
            Vector3 oldPosition = t.position; Quaternion oldRotation = t.rotation;
            t.position = position; t.rotation = rotation;
            var b = c.bounds;
            t.position = oldPosition; t.rotation = oldRotation;
            return b;
        }

        public static void SyncTransforms() { }
    }
}
