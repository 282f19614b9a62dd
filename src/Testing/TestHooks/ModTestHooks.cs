/*
 * Test hooks, each exposed under a chestsnapping id through the TestHook attribute. They query or
 * drive the snapping, adjustment, stacking and registration code and return a plain value for a
 * test runner to compare. Prefab lookups go through Prefab, which raises HookFailure when no world
 * or prefab is loaded, so a missing precondition reads as a named failure and not as a null
 * reference. GhostPoints and PlacementStatus build a throwaway clone of a prefab with ZNetView
 * initialisation suppressed. PlacementStatus also swaps the clone into the local player's private
 * placement state for one update, then puts the player's own ghost back and destroys the clone.
 */
using System;
using ChestSnapping.Bootstrap;
using ChestSnapping.Configuration;
using ChestSnapping.Features.Adjustments.Domain;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Infrastructure;
using ChestSnapping.Integrations.Api;
using ChestSnapping.Integrations.Harmony;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;

namespace ChestSnapping.Testing.TestHooks
{
    /// <summary>Raised by a hook when the thing it checks isn't there, so the arena names the failure.</summary>
    public sealed class HookFailure : Exception
    {
        public HookFailure(string message) : base(message) { }
    }

    /// <summary>
    /// The mod's live-sandbox test hooks, registered as mod.&lt;hook&gt;.&lt;Method&gt;.
    /// They drive the real feature classes and report the outcome,
    /// so a check rides the same code the live mod uses.
    /// </summary>
    internal static class ModTestHooks
    {
        /// <summary>
        /// Rounds AdjustDeltaY's result so callers can compare it exactly despite float noise; for
        /// example, 0.24999 becomes 0.25.
        /// </summary>
        private const int HeightDecimals = 3;

        /// <summary>The named prefab, or a failure when it isn't loaded.</summary>
        internal static GameObject Prefab(string name)
        {
            // The scene is null-checked first, so with no world loaded this raises HookFailure
            // instead of NullReferenceException.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) throw new HookFailure("prefab " + name + " not found (no world loaded?)");
            return prefab;
        }

        [TestHook("chestsnapping.arena")]
        internal static string Arena() => TestArena.MovePlayer();

        /// <summary>Whether a named feature is running in this install.</summary>
        [TestHook("chestsnapping.featureRunning")]
        internal static bool FeatureRunning(string id)
        {
            var installer = ModInstaller.Current;
            // A missing installer counts as "not running" instead of failing.
            return installer != null && installer.Features.IsRunning(id);
        }

        /// <summary>Whether a feature's Hub tab shows.</summary>
        [TestHook("chestsnapping.tabRegistered")]
        internal static bool TabRegistered(string id)
            => KyHub.HasTab(ModSettings.Guid, id);

        /// <summary>Runs the in-game test battery (InGameTests) via the Lab Test button.</summary>
        [TestHook("chestsnapping.selftest")]
        internal static string SelfTest() => TestLabSupport.RunInGameTests(typeof(InGameTests), true);

        /// <summary>The id a prefab registered under, or none.</summary>
        [TestHook("chestsnapping.source")]
        internal static string Source(string prefab)
            => ChestIdentity.Source(Prefab(prefab)) ?? "none";

        /// <summary>The number of snap points a chest's geometry yields (0 for a non-chest).</summary>
        [TestHook("chestsnapping.ghostPoints")]
        internal static int GhostPoints(string prefab)
        {
            var source = Prefab(prefab);
            // The static flag keeps the clone's ZNetView from initialising, so the throwaway copy
            // stays out of networked state. The finally resets the flag even if Instantiate
            // throws, so later spawns initialise normally.
            ZNetView.m_forceDisableInit = true;
            GameObject ghost;
            try { ghost = UnityEngine.Object.Instantiate(source); }
            finally { ZNetView.m_forceDisableInit = false; }
            // Counts on a live instance instead of the prefab asset. The clone is destroyed
            // whether or not counting throws.
            try { return ChestSnapPoints.CountPoints(ghost.transform); }
            finally { UnityEngine.Object.Destroy(ghost); }
        }

        /// <summary>How far a shift lifts snap point 0 over the natural pose (0 when off)</summary>
        [TestHook("chestsnapping.adjustDeltaY")]
        internal static float AdjustDeltaY(string prefab)
        {
            // Reads the prefab asset's bounds directly; nothing is instantiated here.
            if (!ChestBounds.TryGetLocalBounds(Prefab(prefab).transform, out var bounds))
                throw new HookFailure("no bounds on " + prefab);
            // Null gives the unadjusted pose and the active adjustment gives the shifted one. Only
            // point 0's height is compared: for example, natural y 0.80 and shifted y 1.05 return
            // 0.25.
            var natural = ChestBounds.ComputePositions(bounds, null);
            var shifted = ChestBounds.ComputePositions(bounds, SnapAdjustments.Active(prefab));
            return (float)Math.Round(shifted[0].y - natural[0].y, HeightDecimals);
        }

        /// <summary>SnapAdjustments.Add — true on the unadjusted -> adjusted transition.</summary>
        [TestHook("chestsnapping.adjustAdd")]
        internal static bool AdjustAdd(string prefab)
            => SnapAdjustments.Add(prefab);

        /// <summary>SnapAdjustments.Remove — true when the entry existed.</summary>
        [TestHook("chestsnapping.adjustRemove")]
        internal static bool AdjustRemove(string prefab)
            => SnapAdjustments.Remove(prefab);

        /// <summary>The adjusted prefab names as one joined list.</summary>
        [TestHook("chestsnapping.adjustedList")]
        internal static string AdjustedList()
            => AdjustmentKeys.JoinList(SnapAdjustments.Names());

        /// <summary>How many entries one prefab's record carries (0 or 1)</summary>
        [TestHook("chestsnapping.adjustEntries")]
        internal static int AdjustEntries(string prefab)
            => SnapAdjustments.EntryCount(prefab);

        /// <summary>Whether the prefab's visible-bounds overlay is switched on in its record</summary>
        [TestHook("chestsnapping.visibleBoundsOn")]
        internal static bool VisibleBoundsOn(string prefab)
            => SnapAdjustments.VisibleBoundsOn(prefab);

        /// <summary>Switch the live visible-bounds overlay on a prefab, keeping its other values</summary>
        [TestHook("chestsnapping.adjustSetVisible")]
        internal static bool AdjustSetVisible(string prefab, bool on)
            => SnapAdjustments.SetVisibleBounds(prefab, on);

        /// <summary>Which source the prefab's current bounds follow: visible meshes, colliders, both (same) or neither (other).</summary>
        [TestHook("chestsnapping.boundsFollow")]
        internal static string BoundsFollow(string prefab)
        {
            var root = Prefab(prefab).transform;
            // Reads the box three ways: the current default choice, visible meshes only (true) and
            // colliders only (false). All three must succeed or the hook fails.
            if (!ChestBounds.TryGetLocalBounds(root, out var now)
                || !ChestBounds.TryGetLocalBounds(root, out var visible, true)
                || !ChestBounds.TryGetLocalBounds(root, out var colliders, false))
                throw new HookFailure("no bounds on " + prefab);
            // Compares sizes only, not centres, and a size difference shorter than 0.001 m counts
            // as equal. When the visible box and the collider box are the same size, both flags
            // hold and the answer is "same", whichever source the default uses.
            bool matchesVisible = (now.size - visible.size).sqrMagnitude < 1e-6f;
            bool matchesColliders = (now.size - colliders.size).sqrMagnitude < 1e-6f;
            string follows = "other";
            if (matchesVisible && matchesColliders) follows = "same";
            else if (matchesVisible) follows = "visible";
            else if (matchesColliders) follows = "colliders";
            ModLog.Verbose("ModTestHooks: boundsFollow " + prefab + " -> " + follows
                + " (now " + now.size.ToString("0.000") + ", visible " + visible.size.ToString("0.000")
                + ", colliders " + colliders.size.ToString("0.000") + ")");
            return follows;
        }

        /// <summary>Whether a piece shows the visible-bounds overlay</summary>
        [TestHook("chestsnapping.hasVisibleBox")]
        internal static bool HasVisibleBox(GameObject chest)
        {
            // Transform.Find with a plain name searches direct children only. activeSelf ignores
            // the parent's state, and an inactive overlay counts as absent.
            var overlay = chest.transform.Find(ChestBounds.VisibleBoxName);
            return overlay != null && overlay.gameObject.activeSelf;
        }

        /// <summary>Set a prefab's vertical shift in its saved record (the tower-lift simulation)</summary>
        [TestHook("chestsnapping.adjustSetShiftY")]
        internal static bool AdjustSetShiftY(string prefab, float y)
        {
            // The lambda rewrites only the Y of the record's shift and keeps X and Z.
            SnapAdjustments.Edit(prefab, a =>
                a.Shift = new Vector3(a.Shift.x, y, a.Shift.z));
            // Success means a record exists afterwards. A zero shift also counts as success
            // whether or not Edit kept a record, so clearing the lift never reports false.
            return SnapAdjustments.Get(prefab) != null || y == 0f;
        }

        /// <summary>Whether the stacking policy would bypass the vanilla check for the pair.</summary>
        [TestHook("chestsnapping.stackDecision")]
        internal static string StackDecision(string ghost, string hit)
        {
            // Any non-null result from Decide counts as "override". If the hit prefab has no
            // Piece, null is what reaches Decide.
            var decision = StackingPatch.Decide(Prefab(ghost), Prefab(hit).GetComponent<Piece>()) != null
                ? "override" : "none";
            ModLog.Verbose("ModTestHooks: stackDecision " + ghost + " on " + hit + " -> " + decision);
            return decision;
        }

        /// <summary>Whether a prefab's WearNTear keeps its support (chests that may stack)</summary>
        [TestHook("chestsnapping.supports")]
        internal static bool Supports(string prefab)
        {
            // Reads the prefab asset's flag, not a placed instance's.
            var wnt = Prefab(prefab).GetComponent<WearNTear>();
            if (wnt == null) throw new HookFailure("no WearNTear on " + prefab);
            return wnt.m_supports;
        }

        [TestHook("chestsnapping.apiRegister")]
        internal static bool ApiRegister(string prefab) => ChestSnappingApi.RegisterChest(prefab);

        [TestHook("chestsnapping.apiUnregister")]
        internal static bool ApiUnregister(string prefab) => ChestSnappingApi.UnregisterChest(prefab);

        /// <summary>Instantiates a ghost of the prefab, aims the camera at the nearest placed piece named aim, and runs vanilla's placement update once. Returns the game's own placement status.</summary>
        [TestHook("chestsnapping.placementStatus")]
        internal static string PlacementStatus(string prefab, string aim)
        {
            // The placement update runs on this player's own fields, so a world with a local
            // player is required.
            Player player = Player.m_localPlayer;
            if (player == null) throw new HookFailure("no local player (no world loaded?)");
            var source = Prefab(prefab);
            // Aimed before the clone is made, so a missing piece or camera leaves no clone behind.
            Transform cam = AimCameraAtPiece(player, aim);
            Vector3 camPos = cam.position;
            Quaternion camRot = cam.rotation;

            ZNetView.m_forceDisableInit = true;
            GameObject ghost;
            try { ghost = UnityEngine.Object.Instantiate(source); }
            finally { ZNetView.m_forceDisableInit = false; }

            // Every transform in the clone, inactive ones included, goes onto the ghost layer, so
            // the clone is layered like a held placement ghost instead of a placed piece.
            int layer = LayerMask.NameToLayer("ghost");
            foreach (var t in ghost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            // Traverse reaches the player's private placement fields and method by name, through
            // reflection.
            var traverse = Traverse.Create(player);
            var ghostField = traverse.Field("m_placementGhost");
            var realGhost = ghostField.GetValue<GameObject>();
            try
            {
                // Swapping the clone in makes UpdatePlacementGhost judge it as the held piece,
                // without touching the player's build selection.
                ghostField.SetValue(ghost);
                traverse.Method("UpdatePlacementGhost", new[] {typeof(bool)}, new object[] {false}).GetValue();
                // The status field is returned as its ToString text.
                var status = traverse.Field("m_placementStatus").GetValue().ToString();
                ModLog.Verbose("ModTestHooks: placementStatus " + prefab + " -> " + status);
                return status;
            }
            finally
            {
                cam.position = camPos;
                cam.rotation = camRot;
                // Runs even when the update throws. It puts back the player's own ghost (which may
                // be null), hides the marker the update may have shown, and destroys the clone.
                ghostField.SetValue(realGhost);
                var marker = traverse.Field("m_placementMarkerInstance").GetValue<GameObject>();
                if (marker != null) marker.SetActive(false);
                UnityEngine.Object.Destroy(ghost);
            }
        }

        /// <summary>Points the game camera at the top centre of the nearest placed piece named aim, from 1.5 m out toward the player and 1.2 m up. Returns the aimed camera transform.</summary>
        internal static Transform AimCameraAtPiece(Player player, string aim)
        {
            if (GameCamera.instance == null) throw new HookFailure("no GameCamera");

            Piece piece = null;
            float best = float.MaxValue;
            // Keeps only pieces that carry a ZNetView and whose resolved prefab name equals aim,
            // then picks the one nearest the player. Because the comparison is strictly less-than,
            // a tie keeps the first piece found.
            foreach (var p in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (p.GetComponent<ZNetView>() == null) continue;
                if (ChestIdentity.GetPrefabName(p.gameObject) != aim) continue;
                float dist = Vector3.Distance(p.transform.position, player.transform.position);
                if (dist < best) { piece = p; best = dist; }
            }
            if (piece == null) throw new HookFailure("no placed piece " + aim + " near the player");

            if (!ChestBounds.TryGetLocalBounds(piece.transform, out var bounds))
                throw new HookFailure("no bounds on " + aim);
            // The bounds are local, so the top-face centre is moved into world space with the
            // piece's transform.
            var edge = piece.transform.TransformPoint(
                new Vector3(bounds.center.x, bounds.max.y, bounds.center.z));

            // Zeroing y makes the step out horizontal. For example, with the edge at (0,1,0) and
            // the player at (3,0,4), outward normalises to (0.6,0,0.8) and the target is
            // (0.9,2.2,1.2). A player standing right above the edge gives a zero outward, which
            // leaves the camera 1.2 m straight above the edge.
            Vector3 outward = player.transform.position - edge;
            outward.y = 0f;
            Vector3 target = edge + outward.normalized * 1.5f + Vector3.up * 1.2f;

            var cam = GameCamera.instance.transform;
            cam.position = target;
            // The camera looks from the target back to the edge, which points it down and across
            // onto the top face.
            cam.rotation = Quaternion.LookRotation(edge - target);
            ModLog.Verbose("ModTestHooks: camera aimed at the top of " + aim + " at " + edge + " from " + target);
            return cam;
        }
    }
}
