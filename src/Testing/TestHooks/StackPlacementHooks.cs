/*
 * Builds a stacked or snapped piece against one already in the world and reports how the game
 * judged it. stackNew works out a resting position on top of a chosen lower chest and places a
 * real instance through PlacedPieceHooks.PlaceReal, which records it as Stacked. snapPlacement
 * finds a target piece and snap point, puts the camera outside that point and makes a ghost.
 * Inside a PlacementSandbox it swaps in the player's placement ghost, manual snap point and
 * rotation and lets the game update the ghost. It then reads the status and gathers the gap,
 * overlap and snap point reports before the sandbox restores everything and destroys the ghost.
 * Pieces are chosen either by index into PlacedPieceHooks.Placed or by distance from the player.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ChestSnapping.Core;
using ChestSnapping.Features.Snapping.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Testing.TestHooks
{
	// Test instruments used only by the UnityMonoTests acceptance suite.
	// They drive and measure the live game; shipping behaviour stays in the
	// feature classes.
	internal static class StackPlacementHooks
	{
		// Below this squared length the direction out from the piece's centre
		// is unusable, and the direction towards the player is taken instead.
		private const float MinOutward = 0.0001f;

		// The piece a test placed, for chestsnapping.stackedExists and
		// chestsnapping.stackedSupported.
		internal static GameObject Stacked { get; set; }

		// How far back towards the piece from the snap point the camera aims
		// - see AimFrom.
		private const float AimInset = 0.12f;

		// How far out from the snap point the camera sits.
		private const float AimDistance = 1.5f;

		// How high above the snap point the camera sits.
		private const float AimHeight = 1.2f;

		// Only a point within this height above the piece's origin is aimed at
		// slightly higher - see AimFrom.
		private const float BottomCornerBand = 0.3f;

		/// <summary>
		/// The height added to the aim point for such bottom points, in world units.
		/// </summary>
		private const float BottomLift = 0.15f;

		// Stacks a placeable piece on a placed one - the thing a player does when
		// they lay a chest on top of their workbench.
		//
		// It places a real instance rather than showing a ghost, because the two
		// are not the same test: a ghost going invalid is the screenshot, not the
		// behaviour.
		[TestHook("chestsnapping.stackNew")]
		internal static string StackNew(string prefab, string onPrefab, int index, int onIndex = -1)
		{
			var player = Player.m_localPlayer;
			if (player == null) throw new HookFailure("no local player");

			// Each later step runs only while no problem message is set, so the first failure is
			// the one returned: no lower chest, then no bounds on it, then no bounds on the new
			// prefab.
			var problem = FindLower(player, onPrefab, index, onIndex, out var lowerPiece);
			Bounds lowerBox = default, topBox = default;
			GameObject ghost = null;
			if (problem == null && !ChestBounds.TryGetLocalBounds(lowerPiece.transform, out lowerBox))
				problem = "no bounds on the lower chest";
			if (problem == null)
			{
				// This is the prefab itself, not an instance. It is only measured here, and
				// PlaceReal makes the copy.
				ghost = ModTestHooks.Prefab(prefab);
				problem = ChestBounds.TryGetLocalBounds(ghost.transform, out topBox) ? null : "no bounds on " + prefab;
			}
			if (problem != null) return problem;

			// Centred on the top face of the lower chest, with the new piece's
			// bottom resting on it. A chest below lends the new piece its rotation.
			var topOfLower = lowerPiece.transform.TransformPoint(
				new Vector3(lowerBox.center.x, lowerBox.max.y, lowerBox.center.z));

			// Lifting by -topBox.min.y puts the new piece's lowest local point on the top face.
			// Example: a lower box with centre (0, 0.4, 0) and max.y 0.8 on an unrotated, unscaled
			// chest at y 10 gives a top at y 10.8. A new piece whose box starts at min.y -0.1 is
			// then placed at y 10.9.
			var pos = topOfLower + Vector3.up * -topBox.min.y;
			pos.x = topOfLower.x;
			pos.z = topOfLower.z;

			// The rotation is copied from the lower piece only when that piece counts as a chest.
			// Otherwise the new piece is unrotated.
			PlacedPieceHooks.PlaceReal(ghost, pos,
				ChestIdentity.IsChest(lowerPiece.gameObject) ? lowerPiece.transform.rotation : Quaternion.identity);
			ModLog.Verbose("ModTestHooks: stackNew " + prefab + " on " + onPrefab + " #" + index + " at " + pos);
			return "placed";
		}

		// Which placed chest a stacking point is measured against.
		//
		// An explicit placed index wins; otherwise the index-th nearest placed
		// chest of that prefab to the player.
		private static string FindLower(Player player, string onPrefab, int index, int onIndex,
			out Piece lower)
		{
			lower = null;
			string problem = null;
			// A non-negative onIndex ignores onPrefab and index entirely.
			if (onIndex >= 0)
			{
				lower = PlacedPiece(onIndex);
				if (lower == null)
					problem = "placed chest #" + onIndex + " does not exist (placed "
						+ PlacedPieceHooks.Placed.Count + ")";
			}
			else
			{
				var candidates = PiecesOf(onPrefab);
				var from = player.transform.position;
				// The candidates are sorted nearest first, so index 0 is the closest matching
				// piece. An index outside the list, including a negative one, is reported as a
				// problem and does not wrap around.
				candidates.Sort((a, b) =>
					Vector3.Distance(a.transform.position, from).CompareTo(Vector3.Distance(b.transform.position, from)));
				var found = index >= 0 && index < candidates.Count;
				lower = found ? candidates[index] : null;
				if (!found)
					problem = "no placed " + onPrefab + " with index " + index + " (found "
						+ candidates.Count + ")";
			}
			if (RuleLog.IsOn()) ModLog.Verbose($"StackPlacementHooks.FindLower: returns {problem ?? "ok"} (lower={lower})");
			return problem;
		}

		private static Piece PlacedPiece(int index)
		{
			// The result is null for an index out of range, a destroyed entry or an object without
			// a Piece.
			var result = index >= 0 && index < PlacedPieceHooks.Placed.Count && PlacedPieceHooks.Placed[index] != null
				? PlacedPieceHooks.Placed[index].GetComponent<Piece>() : null;
			if (RuleLog.IsOn()) ModLog.Verbose($"StackPlacementHooks.PlacedPiece: returns {result} (index={index})");
			return result;
		}

		private static List<Piece> PiecesOf(string prefab)
		{
			var result = new List<Piece>();
			foreach (var piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
			{
				// Objects without a ZNetView are skipped. Of the rest, only those whose prefab
				// name matches exactly are kept.
				if (piece.GetComponent<ZNetView>() == null) continue;
				if (ChestIdentity.GetPrefabName(piece.gameObject) == prefab) result.Add(piece);
			}
			if (RuleLog.IsOn()) ModLog.Verbose($"StackPlacementHooks.PiecesOf: returns {result.Count} piece(s) of {prefab}");
			return result;
		}

		private static Piece Nearest(List<Piece> pieces, Vector3 from)
		{
			Piece nearest = null;
			var best = float.MaxValue;
			foreach (var piece in pieces)
			{
				var d = Vector3.Distance(piece.transform.position, from);
				// Strict < keeps the earlier piece on a tie. An empty list gives null.
				if (d < best) { nearest = piece; best = d; }
			}
			if (RuleLog.IsOn()) ModLog.Verbose($"StackPlacementHooks.Nearest: returns {nearest} of {pieces.Count}");
			return nearest;
		}

		// Whether the piece a test placed still exists, and whether the game
		// sees it as supported.
		[TestHook("chestsnapping.stackedExists")]
		internal static bool StackedExists()
		{
			// Unity's overloaded == makes a destroyed object compare equal to null, so a piece
			// that broke after placement reads false.
			return Stacked != null;
		}

		[TestHook("chestsnapping.stackedSupported")]
		internal static bool StackedSupported()
		{
			var wnt = Stacked != null ? Stacked.GetComponent<WearNTear>() : null;
			// HaveSupport is called through reflection. Here a piece with no WearNTear counts as
			// unsupported, unlike in placedStatus.
			return wnt != null && Traverse.Create(wnt).Method("HaveSupport").GetValue<bool>();
		}

		// The child of root named after the snap point at index in SnapLayout.
		internal static Transform FindPoint(Transform root, int index)
		{
			// An index outside SnapLayout.Points throws instead of returning null.
			var name = SnapLayout.Points[index].ObjectName;
			Transform found = null;
			// Only direct children are searched, and the first one with a matching name wins.
			for (var i = 0; found == null && i < root.childCount; i++)
			{
				var child = root.GetChild(i);
				found = child.name == name ? child : null;
			}
			return found;
		}

		// Aims the camera at one snap point of a placed piece while a ghost of
		// prefab is held by the chosen ghost snap point, lets the game update
		// the ghost and reports what it decided. Optionally places the piece
		// when the game called the placement valid.
		[TestHook("chestsnapping.snapPlacement")]
		internal static string SnapPlacement(string prefab, string onPrefab,
			int ghostPoint, int targetPoint, int rotation, int onIndex = -1, bool place = false)
		{
			var player = Player.m_localPlayer;
			if (player == null) throw new HookFailure("no local player");
			if (GameCamera.instance == null) throw new HookFailure("no GameCamera");

			// A missing target or point is returned as a message, while a missing player or camera
			// throws HookFailure.
			var notFound = FindTarget(player, onPrefab, onIndex, targetPoint, out var target, out var pointTransform);
			if (notFound != null) return notFound;

			var from = AimFrom(player, target, pointTransform.position, out var aimAt);
			var ghost = MakeGhost(prefab);

			string result;
			// The using block restores the camera and the player's placement fields and destroys
			// the ghost even when Report throws.
			using (var sandbox = new PlacementSandbox(player, ghost, from, aimAt, ghostPoint, rotation))
			{
				var status = sandbox.UpdateGhost();
				// Report runs inside the sandbox because it reads the pose of the ghost that
				// Dispose destroys.
				result = Report(ghost, ghostPoint, target, pointTransform, status, from, aimAt);

				// Placed only when the game itself said Valid, so the message keeps
				// saying what the game said.
				if (place && status == "Valid")
				{
					// A fresh prefab copy is placed at the ghost's pose, because the ghost is
					// destroyed when the sandbox ends. PlaceReal appends it to Placed, so Count -
					// 1 is its index.
					PlacedPieceHooks.PlaceReal(ModTestHooks.Prefab(prefab), ghost.transform.position, ghost.transform.rotation);
					result += " | PLACED as #" + (PlacedPieceHooks.Placed.Count - 1);
				}
			}
			ModLog.Verbose("ModTestHooks: snapPlacement " + prefab + "#" + ghostPoint +
				" on " + onPrefab + "#" + targetPoint + " -> " + result);
			return result;
		}

		private static string FindTarget(Player player, string onPrefab, int onIndex, int targetPoint,
			out Piece target, out Transform pointTransform)
		{
			// Without an onIndex, the target is the matching piece whose origin is nearest the
			// player.
			target = onIndex >= 0 ? PlacedPiece(onIndex) : Nearest(PiecesOf(onPrefab), player.transform.position);
			pointTransform = target != null ? FindPoint(target.transform, targetPoint) : null;
			string notFound = null;
			if (target == null)
				notFound = "no placed " + onPrefab + (onIndex >= 0 ? " #" + onIndex : "");
			else if (pointTransform == null)
				notFound = "target has no snap point " + targetPoint;
			if (RuleLog.IsOn()) ModLog.Verbose($"StackPlacementHooks.FindTarget: returns {notFound ?? "ok"} (target={target})");
			return notFound;
		}

		private static Vector3 AimFrom(Player player, Piece target, Vector3 pointPosition, out Vector3 aimAt)
		{
			var furnitureCenter = target.transform.position;
			// The horizontal direction from the piece's origin to the point decides which side the
			// camera stands on. Example: a piece at the origin with a point at (0.5, 0.1, 0) gives
			// outward (1, 0, 0) once normalised, and the camera goes to (2.0, 1.3, 0). The point
			// is less than 0.3 above the origin, so it is lifted 0.15, and aimAt is (0.38, 0.25,
			// 0).
			var outward = pointPosition - furnitureCenter;
			outward.y = 0f;
			// A point straight above or below the origin has no usable horizontal direction. In
			// that case the player's side is used instead, and this fallback keeps any height
			// difference.
			if (outward.sqrMagnitude < MinOutward) outward = player.transform.position - pointPosition;
			var cameraPosition = pointPosition + outward.normalized * AimDistance + Vector3.up * AimHeight;

			// A point near the bottom of the target is aimed at a little higher.
			var lift = pointPosition.y < furnitureCenter.y + BottomCornerBand
				? Vector3.up * BottomLift : Vector3.zero;

			// Aim a little inside the point, back towards the piece.
			aimAt = pointPosition + -outward.normalized * AimInset + lift;
			if (RuleLog.IsOn()) ModLog.Verbose($"StackPlacementHooks.AimFrom: returns {cameraPosition}, aimAt {aimAt}");
			return cameraPosition;
		}

		private static GameObject MakeGhost(string prefab)
		{
			// The init flag is cleared in finally, so a failed Instantiate cannot leave it set.
			ZNetView.m_forceDisableInit = true;
			GameObject ghost;
			try
			{
				ghost = UnityEngine.Object.Instantiate(ModTestHooks.Prefab(prefab));
			}
			finally
			{
				ZNetView.m_forceDisableInit = false;
			}

			var ghostLayer = LayerMask.NameToLayer("ghost");
			// Inactive children are included, so every object under the ghost ends up on the ghost
			// layer.
			foreach (var transform in ghost.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = ghostLayer;
			return ghost;
		}

		// The nearest points, the points the ghost point coincides with, the
		// status, the gap between the two snap points, the overlaps and the
		// poses of the camera, the ghost and the target.
		private static string Report(GameObject ghost, int ghostPoint, Piece target,
			Transform targetPointTransform, string status, Vector3 from, Vector3 aimAt)
		{
			var ghostPointTransform = FindPoint(ghost.transform, ghostPoint);
			// gap is -1 when the ghost has no such point, and in that case the snappedTo and
			// nearest reports are left empty.
			var gap = ghostPointTransform == null ? -1f
				: Vector3.Distance(ghostPointTransform.position, targetPointTransform.position);
			// worst receives the text for each overlapping pair, and clip receives the deepest
			// penetration distance.
			var worst = PenetrationReport(ghost, out var clip);

			var snapped = ghostPointTransform == null ? "" : SnappedToReport(ghost, ghostPointTransform);
			var nearest = ghostPointTransform == null ? "" : NearestReport(ghost, ghostPointTransform);

			var r = "nearest=" + nearest + " snappedTo=" + snapped + " status=" + status + " gap=" + gap.ToString("0.000") + " clip=" + clip.ToString("0.000") + " pairs=" + worst;
			r += " | cam " + from.ToString("0.00") + " aim " + aimAt.ToString("0.00");
			r += " | ghost pos " + ghost.transform.position.ToString("0.000") + " yaw " + ghost.transform.eulerAngles.y.ToString("0.0") + " point " + (ghostPointTransform == null ? "-" : ghostPointTransform.position.ToString("0.000"));
			r += " | target pos " + target.transform.position.ToString("0.000") + " yaw " + target.transform.eulerAngles.y.ToString("0.0") + " point " + targetPointTransform.position.ToString("0.000");
			if (RuleLog.IsOn()) ModLog.Verbose("StackPlacementHooks.Report: returns " + r);
			return r;
		}

		// How deep the ghost's colliders sit inside anything on the placement
		// mask, and on which pairs.
		private static string PenetrationReport(GameObject ghost, out float worst)
		{
			// The player's own placement ray mask, read through reflection, decides which
			// colliders count as obstacles.
			var mask = Traverse.Create(Player.m_localPlayer).Field("m_placeRayMask").GetValue<int>();
			worst = 0f;
			var detail = new StringBuilder();
			const float SearchRadius = 10f;
			// Only colliders on active objects are checked. Each ghost collider is tested against
			// everything within 10 units of the ghost's origin, so one obstacle can appear once
			// for every ghost collider. worst stays 0 when nothing overlaps.
			foreach (var c in ghost.GetComponentsInChildren<Collider>())
			{
				foreach (var o in Physics.OverlapSphere(ghost.transform.position, SearchRadius, mask))
				{
					if (!Physics.ComputePenetration(c, c.transform.position, c.transform.rotation,
							o, o.transform.position, o.transform.rotation, out _, out var dist)) continue;
					worst = Mathf.Max(worst, dist);
					var piece = o.GetComponentInParent<Piece>();
					// Each pair is written as ghost collider x obstacle@owning piece, followed by
					// its depth. "-" means the obstacle has no Piece above it.
					detail.Append(c.name).Append(" x ").Append(o.name)
						.Append("@").Append(piece != null ? piece.name : "-")
						.Append(" d=").Append(dist.ToString("0.000")).Append("; ");
				}
			}
			return detail.ToString();
		}

		// Which snap points of nearby pieces the ghost point coincides with.
		private static string SnappedToReport(GameObject ghost, Transform ghostPointTransform)
		{
			var detail = new StringBuilder();
			var points = new List<Transform>();
			const float NeighbourRadius = 6f;
			const float SamePointDistance = 0.03f;
			foreach (var piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
			{
				// The ghost itself is skipped, and pieces whose origin is more than 6 units away
				// are not examined.
				if (piece.gameObject == ghost || Vector3.Distance(piece.transform.position, ghost.transform.position) > NeighbourRadius) continue;
				points.Clear();
				piece.GetSnapPoints(points);
				for (var i = 0; i < points.Count; i++)
				{
					// Coinciding means closer than 3 cm. The bracketed number is the index in that
					// piece's GetSnapPoints list.
					if (Vector3.Distance(points[i].position, ghostPointTransform.position) < SamePointDistance)
						detail.Append(piece.name).Append("[").Append(i).Append("]y=")
							.Append(points[i].position.y.ToString("0.000")).Append(" ");
				}
			}
			return detail.ToString();
		}

		// The three snap points nearest to the ghost point.
		private static string NearestReport(GameObject ghost, Transform ghostPointTransform)
		{
			var detail = new StringBuilder();
			const int NearestPoints = 3;
			const float SearchRadius = 10f;
			var pts = new List<Transform>();
			var pieces = new List<Piece>();
			// Snap points are gathered within 10 units of the ghost's origin and then sorted by
			// distance to the ghost point, not to the origin. When fewer than three are found,
			// only those are printed.
			Piece.GetSnapPoints(ghost.transform.position, SearchRadius, pts, pieces);
			pts.Sort((x, y) => Vector3.Distance(x.position, ghostPointTransform.position)
				.CompareTo(Vector3.Distance(y.position, ghostPointTransform.position)));
			for (var i = 0; i < Mathf.Min(NearestPoints, pts.Count); i++)
				detail.Append(pts[i].GetComponentInParent<Piece>().name).Append(":").Append(pts[i].name)
					.Append(pts[i].position.ToString("0.000"))
					.Append(" d=").Append(Vector3.Distance(pts[i].position, ghostPointTransform.position).ToString("0.000")).Append(" ; ");
			return detail.ToString();
		}

		// Points the camera and the player's placement state at a test ghost,
		// and restores both afterwards.
		private sealed class PlacementSandbox : IDisposable
		{
			private readonly Transform _cam;
			private readonly Vector3 _camPos;
			private readonly Quaternion _camRot;
			private readonly GameObject _ghost;
			private readonly Traverse _player;
			/// <summary>
			/// _previous, _previousSnap and _previousRotation hold the player's values from before
			/// the sandbox, so Dispose can put them back.
			/// </summary>
			private readonly GameObject _previous;
			private readonly int _previousRotation;
			private readonly int _previousSnap;

			internal PlacementSandbox(Player player, GameObject ghost, Vector3 from, Vector3 aimAt,
				int ghostPoint, int rotation)
			{
				_ghost = ghost;
				_player = Traverse.Create(player);
				_cam = GameCamera.instance.transform;
				_camPos = _cam.position;
				_camRot = _cam.rotation;
				// All three fields are read before any is overwritten, so Dispose restores exactly
				// what the player had.
				_previous = _player.Field("m_placementGhost").GetValue<GameObject>();
				_previousSnap = _player.Field("m_manualSnapPoint").GetValue<int>();
				_previousRotation = _player.Field("m_placeRotation").GetValue<int>();

				_cam.position = from;
				_cam.rotation = Quaternion.LookRotation(aimAt - from);
				_player.Field("m_placementGhost").SetValue(ghost);
				_player.Field("m_manualSnapPoint").SetValue(ghostPoint);
				_player.Field("m_placeRotation").SetValue(rotation);
			}

			public void Dispose()
			{
				_cam.position = _camPos;
				_cam.rotation = _camRot;
				_player.Field("m_placementGhost").SetValue(_previous);
				_player.Field("m_manualSnapPoint").SetValue(_previousSnap);
				_player.Field("m_placeRotation").SetValue(_previousRotation);
				// The marker is deactivated along with the restore, so no marker from the test
				// update is left visible.
				var marker = _player.Field("m_placementMarkerInstance").GetValue<GameObject>();
				if (marker != null) marker.SetActive(false);
				// Because the ghost is destroyed here, a caller must not use it after the using
				// block.
				UnityEngine.Object.Destroy(_ghost);
			}

			internal string UpdateGhost()
			{
				// The player's UpdatePlacementGhost is called with false through reflection.
				// Transforms are then synced, so the physics queries in Report see the ghost's new
				// pose.
				_player.Method("UpdatePlacementGhost", new[] { typeof(bool) }, new object[] { false }).GetValue();
				Physics.SyncTransforms();
				// The status is taken as its ToString text, which is what SnapPlacement compares
				// against "Valid".
				var status = _player.Field("m_placementStatus").GetValue().ToString();
				if (RuleLog.IsOn()) ModLog.Verbose($"StackPlacementHooks.UpdateGhost: returns {status}");
				return status;
			}
		}
	}
}
