/*
 * Keeps a list of every real piece the hooks build, so a test can ask how many still exist and are
 * supported, and then destroy them all. Area clearing is handed by reflection to an arena builder
 * found by type name. It runs as a coroutine on the local player, and areaBusy reports when it is
 * still working. Other hooks raise nearby pieces of one prefab to a single height, list every
 * container prefab with its box size, and compare the snap points, bounds and colliders of a ghost
 * with those of a normally created instance. StackPlacementHooks also calls PlaceReal, which sets
 * that class's Stacked piece.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ChestSnapping.Features.Snapping.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Testing.TestHooks
{
	// Test instruments used only by the UnityMonoTests acceptance suite.
	// They drive and measure the live game; shipping behaviour stays in the
	// feature classes.
	internal static class PlacedPieceHooks
	{
		// Height at which the pointCompare ghost is parked out of sight.
		private const float ParkingHeight = -500f;

		// --- chestsnapping.placedStatus / placedClear ---
		//
		// Lets a test drive what it built: a stack must clean itself up
		// afterwards or the next test starts from a pile of leftovers.

		internal static readonly List<GameObject> Placed = new List<GameObject>();

		// The ghost shows a placement making sense; this makes the placement
		// actually happen, so a test can confirm the game would take it.
		//
		// It places a real instance, so it needs somewhere to land first - use
		// after chestsnapping.clearArea.
		//
		// The instance's build clock is backdated so WearNTear.UpdateSupport
		// checks it immediately instead of after its grace period.
		internal static GameObject PlaceReal(GameObject source, Vector3 pos, Quaternion rot)
		{
			// The backdating is done by writing -1 into the private m_createTime field through
			// reflection. A source without WearNTear is placed as it is.
			var go = UnityEngine.Object.Instantiate(source, pos, rot);
			var wnt = go.GetComponent<WearNTear>();
			if (wnt != null)
			{
				Traverse.Create(wnt).Field("m_createTime").SetValue(-1f);
			}

			// Its position in Placed is the number that the onIndex arguments and the "PLACED as
			// #n" message in StackPlacementHooks refer to.
			Placed.Add(go);
			// The test hook asks the stacking feature about the instance it built.
			StackPlacementHooks.Stacked = go;
			return go;
		}

		[TestHook("chestsnapping.placedStatus")]
		internal static string PlacedStatus()
		{
			// Destroyed entries stay in Placed until placedClear, so the first count can be larger
			// than alive, because Unity's == null is true for a destroyed object. A piece with no
			// WearNTear counts as supported. Example: three placed, one since broken and one
			// unsupported gives "3 placed, 2 alive, 1 supported".
			var alive = 0;
			var supported = 0;
			foreach (var go in Placed)
			{
				if (go == null) continue;
				alive++;
				var wnt = go.GetComponent<WearNTear>();
				if (wnt == null || Traverse.Create(wnt).Method("HaveSupport").GetValue<bool>()) supported++;
			}

			var status = Placed.Count + " placed, " + alive + " alive, " + supported + " supported";
			ModLog.Verbose("ModTestHooks: placedStatus " + status);
			return status;
		}

		[TestHook("chestsnapping.placedClear")]
		internal static int PlacedClear()
		{
			var destroyed = 0;
			foreach (var go in Placed)
			{
				if (go != null)
				{
					// Only entries that are still alive are destroyed and counted, so the return
					// value can be smaller than the list's length.
					ZNetScene.instance.Destroy(go);
					destroyed++;
				}
			}

			// The list and Stacked are reset together, so new placements are numbered from zero
			// again and stackedExists reports false.
			Placed.Clear();
			StackPlacementHooks.Stacked = null;
			return destroyed;
		}

		// --- chestsnapping.clearArea ---
		//
		// A test should not depend on whatever happens to be standing nearby.
		// The area around the player is rebuilt by the test lab's arena builder.
		[TestHook("chestsnapping.clearArea")]
		internal static string ClearArea(float radius)
		{
			var player = Player.m_localPlayer;
			if (player == null) return "no player";

			// The type is looked up by assembly-qualified name at run time, so this code needs no
			// compile-time reference to the builder. Each missing step returns a message instead
			// of throwing.
			var arena = Type.GetType("DrakesTestLab.Bootstrap.ArenaBuilder, DrakesTestLab");
			if (arena == null) return "DrakesTestLab ArenaBuilder not found";

			var buildAt = arena.GetMethod("BuildAt", BindingFlags.Public | BindingFlags.Static);
			if (buildAt == null) return "ArenaBuilder.BuildAt not found";

			// BuildAt is called with its arguments in order: the player's position and the radius,
			// with the other values passed as they stand. The clearing runs over later frames, so
			// the hook returns "started" and a test polls areaBusy until it turns false.
			var routine = (System.Collections.IEnumerator)buildAt.Invoke(null,
				new object[] { player.transform.position, false, false, radius, null, 0f });
			// The player carries the coroutine.
			player.StartCoroutine(routine);

			ModLog.Verbose("ModTestHooks: clearArea radius " + radius + " around " + player.transform.position);
			return "started";
		}

		[TestHook("chestsnapping.areaBusy")]
		internal static bool AreaBusy()
		{
			var arena = Type.GetType("DrakesTestLab.Bootstrap.ArenaBuilder, DrakesTestLab");
			var prop = arena?.GetProperty("Busy", BindingFlags.Public | BindingFlags.Static);
			// This returns false both when the builder is idle and when its type or its Busy
			// property cannot be found.
			return prop != null && (bool)prop.GetValue(null, null);
		}
		// --- chestsnapping.containerList / pointCompare ---
		//
		// These make a disagreement between tests say which - and pin
		// down the thing that was assumed, which is that the placement ghost
		// actually has the snap points it is being asked about.

		// Raise everything of one prefab that is near the player to one height,
		// above the highest of them.
		//
		// Anything farther away than ClearDistance is left alone.
		[TestHook("chestsnapping.liftPieces")]
		internal static string LiftPieces(string prefab, float above)
		{
			const float ClearDistance = 25f;

			var nearby = new List<Piece>();
			// Example: matching pieces at y 1.0 and 2.5 with above 0.5 both end at y 3.0. With no
			// local player the distance filter is skipped, and every matching piece anywhere is
			// moved. If nothing matches, top is never used.
			var top = float.MinValue;
			foreach (var piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
			{
				if (piece.GetComponent<ZNetView>() == null) continue;
				if (ChestIdentity.GetPrefabName(piece.gameObject) != prefab) continue;
				if (Player.m_localPlayer != null &&
					Vector3.Distance(piece.transform.position, Player.m_localPlayer.transform.position) > ClearDistance) continue;
				nearby.Add(piece);
				top = Mathf.Max(top, piece.transform.position.y);
			}

			// A flat line, not each piece's own height.
			foreach (var piece in nearby)
			{
				var pos = piece.transform.position;
				pos.y = top + above;
				piece.transform.position = pos;
			}

			// Colliders are synced now, so a physics query made in the same frame sees the new
			// heights.
			Physics.SyncTransforms();
			return "levelled " + nearby.Count;
		}

		[TestHook("chestsnapping.containerList")]
		internal static string ContainerList()
		{
			var names = new List<string>();
			foreach (var go in ZNetScene.instance.m_prefabs)
			{
				// Each entry reads name=source size, with " [ship/cart]" added when the prefab
				// isn't a plain container. The list is sorted without regard to case and joined
				// with " ; ".
				if (go == null || go.GetComponent<Piece>() == null || go.GetComponent<Container>() == null) continue;
				// Every number in a message is a measurement the test could have
				// got for itself - and one that answers which container is bigger.
				var box = ChestBounds.TryGetLocalBounds(go.transform, out var b)
					? b.size.ToString("0.00")
					: "no box";
				names.Add(go.name + "=" + (ChestIdentity.Source(go) ?? "none") + " " + box +
					(ChestIdentity.IsPlainContainer(go) ? "" : " [ship/cart]"));
			}
			names.Sort(StringComparer.OrdinalIgnoreCase);
			return string.Join(" ; ", names.ToArray());
		}

		// Whether the placement ghost has the snap points the game's placement
		// code searches for, and how its bounds compare with a placed instance.
		[TestHook("chestsnapping.pointCompare")]
		internal static string PointCompare(string prefab)
		{
			var original = ModTestHooks.Prefab(prefab);

			// Off screen so nothing is seen to flash, and only for the moment an
			// instance is made - forcing it for the whole hook would take any
			// instance created meanwhile with it.
			ZNetView.m_forceDisableInit = true;
			GameObject ghost;
			try
			{
				// The flag is cleared in finally, so an exception in Instantiate cannot leave it
				// set for later instances.
				ghost = UnityEngine.Object.Instantiate(original, new Vector3(0f, ParkingHeight, 0f), Quaternion.identity);
			}
			finally
			{
				ZNetView.m_forceDisableInit = false;
			}

			// The comparison instance is made with the flag off, so it goes through normal
			// initialisation. It is parked 20 units below the ghost.
			var placed = UnityEngine.Object.Instantiate(original, new Vector3(0f, -520f, 0f), Quaternion.identity);

			// The sample has to say which points it saw, not just that some were seen.
			var report = prefab + ":";
			// Each sampled index is looked up by name under both roots. "none" means that object
			// has no such direct child.
			foreach (var index in SampledPoints)
			{
				var g = StackPlacementHooks.FindPoint(ghost.transform, index);
				var p = StackPlacementHooks.FindPoint(placed.transform, index);
				report += " p" + index
					+ " ghost " + (g == null ? "none" : g.localPosition.ToString("0.000"))
					+ " placed " + (p == null ? "none" : p.localPosition.ToString("0.000")) + " |";
			}

			ChestBounds.TryGetLocalBounds(ghost.transform, out var ghostBox);
			ChestBounds.TryGetLocalBounds(placed.transform, out var placedBox);
			report += " box ghost " + ghostBox.center.ToString("0.000") + " " + ghostBox.size.ToString("0.000")
				+ " placed " + placedBox.center.ToString("0.000") + " " + placedBox.size.ToString("0.000");

			var gathered = new List<Transform>();
			// This is the list the ghost's Piece gathers itself, numbered in its own order, so
			// these indices can differ from the SnapLayout indices sampled above.
			ghost.GetComponent<Piece>().GetSnapPoints(gathered);
			report += " | list(" + gathered.Count + "):";
			for (var i = 0; i < gathered.Count; i++)
				report += " " + i + "=" + gathered[i].name + gathered[i].localPosition.ToString("0.00");

			// Also where the placed instance's colliders and layer sit.
			report += " | colliders:";
			foreach (var col in placed.GetComponentsInChildren<Collider>(true))
				report += " " + col.name + "/" + LayerMask.LayerToName(col.gameObject.layer)
					+ (col.enabled ? "" : "(off)") + (col.isTrigger ? "(trig)" : "");
			report += " | root layer " + LayerMask.LayerToName(placed.layer);
			report += " | scale " + ghost.transform.localScale.ToString("0.000");

			// Both copies are destroyed only after the report is built. Object.Destroy takes
			// effect at the end of the frame. The placed copy initialised normally, so the scene
			// destroys it together with its world object.
			UnityEngine.Object.Destroy(ghost);
			ZNetScene.instance.Destroy(placed);
			return report;
		}
		// The snap point indices pointCompare samples.
		private static readonly int[] SampledPoints = { 0, 3, 6, 9 };
	}
}
