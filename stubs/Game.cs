// Plain stand-in for the game's own types (the game is not served by any registry): pieces with
// their snap points, the network view flag, the support test, the player's placement ghost, the
// prefab scene and the console. Only the members the plug-in reaches, plus the few entry points a
// host needs to build a world and run the game's update, so the patched methods really run.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private bool m_valid;

    private void Awake() => m_valid = !m_forceDisableInit;

    public bool IsValid() => m_valid;
}

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    public bool m_notOnTiltingSurface;
    public bool m_waterPiece;
    public bool m_noInWater;

    private void Awake()
    {
        s_allPieces.RemoveAll(p => p == null);
        s_allPieces.Add(this);
    }

    /// <summary>The direct children tagged as snap points, in child order.</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        for (var i = 0; i < transform.childCount; i++)
        {
            var child = transform.GetChild(i);
            if (child.tag == "snappoint") points.Add(child);
        }
    }

    /// <summary>The snap points of every live piece, ghosts aside, whose origin lies within radius.</summary>
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        var ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (var piece in s_allPieces)
        {
            if (piece == null || !piece.gameObject.activeInHierarchy || piece.gameObject.layer == ghostLayer) continue;
            if (Vector3.Distance(point, piece.transform.position) >= radius) continue;
            piece.GetSnapPoints(points);
            pieces.Add(piece);
        }
    }
}

public class WearNTear : MonoBehaviour
{
    /// <summary>
    /// Every piece here uses one fixed maximum support and one fixed loss per step, whereas the
    /// game's values depend on the piece's material. Traced through UpdateSupport, a piece on the
    /// ground holds 100 and each piece stacked on it holds 25 less, so the fourth piece above the
    /// grounded one holds 0.
    /// </summary>
    private const float MaxSupport = 100f;
    private const float SupportLoss = 25f;
    private const float Touch = 0.05f;
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public bool m_supports = true;
    private List<Collider> m_colliders;
    private float m_createTime;
    private float m_support;

    private void Awake()
    {
        m_colliders = null;
        m_createTime = 0f;
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) s_allInstances.Add(this);
    }

    /// <summary>The game's periodic support pass: every placed piece, again until nothing changes.</summary>
    public static void UpdateAllSupport()
    {
        s_allInstances.RemoveAll(w => w == null);
        foreach (var wear in s_allInstances) wear.m_support = 0f;
        for (var pass = 0; pass <= s_allInstances.Count; pass++)
        {
            var changed = false;
            foreach (var wear in s_allInstances)
            {
                var before = wear.m_support;
                wear.UpdateSupport();
                changed |= before != wear.m_support;
            }
            if (!changed) return;
        }
    }

    /// <summary>Full support on the ground; else the best piece it rests on, less the loss. A
    /// neighbour counts only while its m_supports is set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        if (m_colliders == null) m_colliders = GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToList();
        var terrain = LayerMask.NameToLayer("terrain");
        var best = 0f;
        foreach (var own in m_colliders)
        {
            var box = own.bounds;
            box.extents += Vector3.one * Touch;
            foreach (var other in Physics.OverlapSphere(box.center, box.extents.magnitude))
            {
                if (other.isTrigger || !box.Intersects(other.bounds) || other.bounds.max.y > own.bounds.min.y + Touch) continue;
                if (other.gameObject.layer == terrain) { best = MaxSupport; continue; }
                var neighbour = other.GetComponentInParent<WearNTear>();
                if (neighbour == null || neighbour == this) continue;
                if (neighbour.m_supports) best = Mathf.Max(best, neighbour.m_support - SupportLoss);
            }
        }
        m_support = best;
    }

    /// <summary>
    /// A piece with no support only reads as unsupported here and nothing makes it break, unlike
    /// the game, where unsupported pieces are destroyed.
    /// </summary>
    private bool HaveSupport() => m_support > 0f;

    public float GetSupport() => m_support;
}

public class Container : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

public class Player : MonoBehaviour
{
    /// <summary>
    /// This stub has only these two outcomes, so every refusal reads as Invalid, while the game's
    /// enum names many separate reasons a placement is refused.
    /// </summary>
    public enum PlacementStatus { Valid, Invalid }

    private const float SnapSearchRadius = 10f;
    private const float MinUpNormal = 0.8f;
    public static Player m_localPlayer;
    private GameObject m_placementGhost;
    private GameObject m_placementMarkerInstance;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private int m_placeRayMask;
    private int m_placeWaterRayMask;
    private int m_manualSnapPoint = -1;
    private int m_placeRotation;
    private readonly List<Transform> m_tempSnapPoints1 = new List<Transform>();
    private readonly List<Transform> m_tempSnapPoints2 = new List<Transform>();
    private readonly List<Piece> m_tempPieces = new List<Piece>();

    private void Awake()
    {
        m_localPlayer = this;
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_placeWaterRayMask = m_placeRayMask | LayerMask.GetMask("Water");
    }

    /// <summary>What the last placement update decided.</summary>
    public string Status => m_placementStatus.ToString();

    /// <summary>The held ghost, made from a build-menu prefab the way the game makes it.</summary>
    public GameObject SetupPlacementGhost(GameObject prefab)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(prefab); }
        finally { ZNetView.m_forceDisableInit = false; }
        var ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (var t in m_placementGhost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghostLayer;
        return m_placementGhost;
    }

    /// <summary>One frame of the build mode.</summary>
    public void Update() => UpdatePlacementGhost(false);

    /// <summary>
    /// This stub ignores flashGuardStone and checks no guard-stone area, while the game uses the
    /// flag to flash the guard stone whose area blocks the placement.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        m_placementStatus = PlacementStatus.Invalid;
        if (m_placementGhost == null || GameCamera.instance == null) return;
        var piece = m_placementGhost.GetComponent<Piece>();
        var mask = piece.m_waterPiece || piece.m_noInWater ? m_placeWaterRayMask : m_placeRayMask;
        var cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out var hit, 50f, mask) || hit.collider.attachedRigidbody != null)
        {
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = hit.point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_tempPieces.Clear();
        if (FindClosestSnapPoints(m_placementGhost.transform, 0.5f, out var a, out var b, m_tempPieces))
            m_placementGhost.transform.position += b.position - a.position;

        m_placementStatus = PlacementStatus.Valid;
        var hitPiece = hit.collider.GetComponentInParent<Piece>();
        var wear = hitPiece != null ? hitPiece.GetComponent<WearNTear>() : null;
        if (wear != null && !wear.m_supports) m_placementStatus = PlacementStatus.Invalid;
        if (piece.m_notOnTiltingSurface && hit.normal.y < MinUpNormal) m_placementStatus = PlacementStatus.Invalid;

        if (m_placementMarkerInstance == null) m_placementMarkerInstance = new GameObject("placementmarker");
        m_placementMarkerInstance.SetActive(true);
        m_placementMarkerInstance.transform.position = hit.point;
    }

    /// <summary>The ghost's snap point (or only the manual one) closest to a nearby piece's point,
    /// within maxSnapDistance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = null;
        b = null;
        m_tempSnapPoints1.Clear();
        ghost.GetComponent<Piece>().GetSnapPoints(m_tempSnapPoints1);
        m_tempSnapPoints2.Clear();
        Piece.GetSnapPoints(ghost.position, SnapSearchRadius, m_tempSnapPoints2, pieces);
        var best = float.MaxValue;
        for (var i = 0; i < m_tempSnapPoints1.Count; i++)
        {
            if (m_manualSnapPoint >= 0 && i != m_manualSnapPoint) continue;
            foreach (var other in m_tempSnapPoints2)
            {
                var distance = Vector3.Distance(m_tempSnapPoints1[i].position, other.position);
                if (distance > maxSnapDistance || distance >= best) continue;
                best = distance;
                a = m_tempSnapPoints1[i];
                b = other;
            }
        }
        return a != null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    public void Destroy(GameObject go) => Object.Destroy(go);

    /// <summary>Adds a build piece prefab of the given size: a body collider on the piece layer
    /// and a model, with a Container for a chest.</summary>
    public GameObject AddPiecePrefab(string name, Vector3 size, bool container)
    {
        var root = new GameObject(name, false) { layer = LayerMask.NameToLayer("piece") };
        root.AddComponent<ZNetView>();
        root.AddComponent<Piece>();
        root.AddComponent<WearNTear>().m_supports = !container;
        if (container) root.AddComponent<Container>();
        var body = new GameObject("collider", false) { layer = root.layer };
        body.transform.SetParent(root.transform, false);
        var box = body.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y / 2f, 0f);
        box.size = size;
        var model = new GameObject("model", false);
        model.transform.SetParent(root.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(box.center, size) };
        model.AddComponent<MeshRenderer>();
        m_prefabs.Add(root);
        return root;
    }

    /// <summary>A placed piece of a prefab in the world.</summary>
    public GameObject Place(string prefab, Vector3 position, float yaw) =>
        Instantiate(GetPrefab(prefab), position, Quaternion.Euler(0f, yaw, 0f));

    /// <summary>The flat ground the world stands on, at height 0.</summary>
    public static GameObject CreateGround()
    {
        var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
        var box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(1000f, 1f, 1000f);
        return ground;
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public readonly List<string> Lines = new List<string>();

    private void Awake() => instance = this;

    /// <summary>
    /// Text only goes to Lines for a test to read and nothing is shown, whereas the game prints it
    /// in its console window.
    /// </summary>
    public void Print(string text) => Lines.Add(text);
}
