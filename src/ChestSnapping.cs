/*
 * Lets chests hold other pieces and provides console commands that manage which container prefabs
 * get snap points and how those points are nudged. During placement, StackingPatch's Prefix
 * raycasts from the camera and asks Decide whether the aimed-at piece should count as a support.
 * If it should, the Prefix flips m_supports on that piece and m_notOnTiltingSurface on the ghost,
 * and the Finalizer undoes both using the State the Prefix handed over. StackingSupportPatch
 * rewrites UpdateSupport so every m_supports read goes through Supports, which lets two chests
 * hold each other up. The commands parse names and vectors through CommandUtil and write into the
 * config-backed extra-prefab list or the per-prefab adjustments.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using KydlCore.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ChestSnapping
{
    // ------------------------------------------------------------
    // Footprint size of a prefab
    // ------------------------------------------------------------

    internal static class SnapSize
    {
        // Per-prefab cache of the larger horizontal side of the measured box.
        private static readonly Dictionary<string, float> Cache = new Dictionary<string, float>();

        /// <summary>
        /// Measures a prefab once and returns the larger of its X and Z extents, ignoring height.
        /// For example, a box of 1.6 x 0.8 x 0.9 gives max(1.6, 0.9) = 1.6.
        /// </summary>
        internal static float Of(GameObject go)
        {
            // The key is the prefab name, so every placed copy of the same prefab shares one
            // entry.
            string name = ChestSnapPoints.GetPrefabName(go);
            if (Cache.TryGetValue(name, out float cached))
            {
                return cached;
            }
            // When nothing can be measured, the result is float.MaxValue rather than zero. That
            // value is cached too, so the failed measurement is not retried.
            float size = ChestSnapPoints.TryGetLocalBounds(go.transform, out Bounds bounds)
                ? Mathf.Max(bounds.size.x, bounds.size.z)
                : float.MaxValue;
            Cache[name] = size;
            return size;
        }
    }

    // ------------------------------------------------------------
    // Placement patch: chests can support pieces
    // ------------------------------------------------------------

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class StackingPatch
    {
        // Raycast length while placing pieces.
        private const float RayLength = 50f;

        // Remembered for the Finalizer: what was changed for this UpdatePlacementGhost call.
        internal sealed class State
        {
            /// <summary>
            /// The piece under the ray whose m_supports the Prefix set to true.
            /// </summary>
            public WearNTear Wear;
            public Piece Ghost;
            /// <summary>
            /// The ghost's own m_notOnTiltingSurface value before the Prefix cleared it. The
            /// Finalizer writes it back.
            /// </summary>
            public bool GhostNotOnTilting;
        }

        // Runs before UpdatePlacementGhost: raycasts the placement target and, when we decide to
        // override, temporarily flips m_supports on the hit piece and m_notOnTiltingSurface on the ghost.
        private static void Prefix(GameObject ___m_placementGhost, int ___m_placeRayMask, int ___m_placeWaterRayMask, out State __state)
        {
            // A null state means the Finalizer does nothing. It must be assigned before any early
            // return because it is an out parameter.
            __state = null;
            if (!ModSettings.StackingOn || ___m_placementGhost == null || GameCamera.instance == null)
            {
                return;
            }
            // Only a chest ghost is ever considered. Any other piece is placed by the game's
            // unchanged rules.
            if (!ChestSnapPoints.IsChest(___m_placementGhost))
            {
                return;
            }

            Piece ghostPiece = ___m_placementGhost.GetComponent<Piece>();
            if (ghostPiece == null)
            {
                return;
            }

            // Water-related ghosts use the water ray mask, so the ray hits what the game's own
            // placement test would hit for that piece.
            int rayMask = ghostPiece.m_waterPiece || ghostPiece.m_noInWater ? ___m_placeWaterRayMask : ___m_placeRayMask;
            Transform cam = GameCamera.instance.transform;
            // The ray goes straight out from the camera for up to RayLength (50 m).
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, RayLength, rayMask))
            {
                ModLog.Verbose("StackingPatch: camera ray hit nothing (mask " + rayMask + ") - vanilla decides");
                return;
            }
            // Colliders belonging to a rigidbody (moving objects) are left to the game's own
            // logic.
            if (hit.collider == null || hit.collider.attachedRigidbody != null)
            {
                ModLog.Verbose("StackingPatch: ray hit " + (hit.collider == null ? "no collider" : hit.collider.name + " (has a rigidbody)") + " - vanilla decides");
                return;
            }

            // The collider can sit on a child object, so the Piece is searched for up the
            // hierarchy.
            Piece hitPiece = hit.collider.GetComponentInParent<Piece>();
            ModLog.Verbose("StackingPatch: ray hit " + hit.collider.name + ", piece " + (hitPiece == null ? "none" : hitPiece.name));
            WearNTear target = Decide(___m_placementGhost, hitPiece);
            if (target == null)
            {
                return;
            }

            // The state is recorded before either flag is changed, so the Finalizer knows exactly
            // what to restore.
            __state = new State { Wear = target, Ghost = ghostPiece, GhostNotOnTilting = ghostPiece.m_notOnTiltingSurface };
            target.m_supports = true;
            // Clearing this lets the chest ghost sit on side faces of the target for this one
            // placement test.
            ghostPiece.m_notOnTiltingSurface = false;
            ModLog.Verbose("StackingPatch: " + ChestSnapPoints.GetPrefabName(___m_placementGhost) + " aimed at chest " + ChestSnapPoints.GetPrefabName(target.gameObject) + " - counted as a support, side faces allowed, for this placement test");
        }

        // Runs after UpdatePlacementGhost, however it exits: puts m_supports and
        // m_notOnTiltingSurface back.
        private static void Finalizer(State __state)
        {
            // Null means the Prefix bailed out early and changed nothing.
            if (__state == null)
            {
                return;
            }
            __state.Wear.m_supports = false;
            // The ghost may have been destroyed during UpdatePlacementGhost, so its flag is
            // restored only if it still exists.
            if (__state.Ghost != null)
            {
                __state.Ghost.m_notOnTiltingSurface = __state.GhostNotOnTilting;
            }
        }

        // The whole decision: the target the placement ray points at, or null to leave vanilla be.
        // Split out so the policy can be reasoned about apart from the Harmony plumbing.
        internal static WearNTear Decide(GameObject ghost, Piece hitPiece)
        {
            // The checks are repeated here so the decision also holds when Decide is called
            // outside the Prefix.
            if (!ModSettings.StackingOn || ghost == null || hitPiece == null)
            {
                return null;
            }
            // Only pieces with a WearNTear have an m_supports flag to override.
            WearNTear wear = hitPiece.GetComponent<WearNTear>();
            if (wear == null)
            {
                return null;
            }
            // The policy gets three inputs: whether the ghost is a chest, whether the hit piece is
            // a chest, and the hit piece's current m_supports. When the policy says yes, the
            // WearNTear is returned for the Prefix to flip.
            return StackingRules.NeedsSupportOverride(
                ChestSnapPoints.IsChest(ghost),
                ChestSnapPoints.IsChest(hitPiece.gameObject),
                wear.m_supports) ? wear : null;
        }
    }

    // ------------------------------------------------------------
    // Support-lookup patch: chests count as supports for each other
    // ------------------------------------------------------------

    // Swaps the m_supports reads in UpdateSupport for Supports() below, which answers the same
    // question as the flag read, but extended so two chests count as a support for each other
    // while chest stacking is on. UpdateSupport is private, so it is patched by name.
    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    internal static class StackingSupportPatch
    {
        /// <summary>
        /// Both reflection handles are resolved once, when the class is initialised, and then
        /// compared against each instruction.
        /// </summary>
        private static readonly FieldInfo SupportsField = AccessTools.Field(typeof(WearNTear), "m_supports");
        private static readonly MethodInfo SupportsMethod = AccessTools.Method(typeof(StackingSupportPatch), "Supports");

        /// <summary>
        /// At each ldfld of m_supports, the neighbour's reference is already on the stack. The
        /// ldfld is replaced by ldarg.0 (the WearNTear running UpdateSupport) and a call to
        /// Supports(neighbour, self). That call consumes both references and pushes a bool, so the
        /// stack ends up exactly as it would after the original field read.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld && ReferenceEquals(instruction.operand, SupportsField))
                {
                    // Labels move to the new first instruction, so branches that used to jump to
                    // the ldfld now land on ldarg.0 and still push both arguments.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Call, SupportsMethod);
                    replaced++;
                }
                else
                {
                    yield return instruction;
                }
            }
            // This runs once the whole method has been enumerated. A count of 0 means
            // UpdateSupport held no matching reads and nothing changed.
            ModLog.Verbose("StackingSupportPatch: UpdateSupport patched, " + replaced + " read(s) of m_supports replaced");
        }

        /// <summary>
        /// The game's flag wins first, so a piece that already supports stays a support whatever
        /// the settings are. Only when the flag is false does the chest-to-chest rule apply, and it
        /// needs both objects to be chests.
        /// </summary>
        internal static bool Supports(WearNTear neighbour, WearNTear self)
        {
            if (neighbour.m_supports)
            {
                return true;
            }
            if (!ModSettings.StackingOn || self == null)
            {
                return false;
            }
            return ChestSnapPoints.IsChest(self.gameObject) && ChestSnapPoints.IsChest(neighbour.gameObject);
        }
    }

    // ------------------------------------------------------------
    // Console commands (run from the F5 console while in a world)
    // ------------------------------------------------------------

    internal static class CommandUtil
    {
        internal static void Print(string text)
        {
            Console.instance.Print(text);
        }

        internal static bool TryParseFloat(string s, out float value)
        {
            // Commas become dots before an invariant-culture parse, so "0,05" reads as 0.05. It
            // also means "1,000" reads as 1.
            return float.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Reads three numbers starting at index start. For args ["chest", "1", "2", "3"] and start
        /// 1, the result is (1, 2, 3). On any failure v stays Vector3.zero and the method returns
        /// false.
        /// </summary>
        internal static bool TryParseVector(string[] args, int start, out Vector3 v)
        {
            v = Vector3.zero;
            if (args == null || args.Length < start + 3)
            {
                return false;
            }
            if (!TryParseFloat(args[start], out float x) || !TryParseFloat(args[start + 1], out float y) || !TryParseFloat(args[start + 2], out float z))
            {
                return false;
            }
            v = new Vector3(x, y, z);
            return true;
        }

        // x, y, z with trailing zeros trimmed, for console output.
        internal static string Fmt(Vector3 v)
        {
            return "(" + SnapAdjustments.Num(v.x) + ", " + SnapAdjustments.Num(v.y) + ", " + SnapAdjustments.Num(v.z) + ")";
        }

        // Exact casing from the game (e.g. typing "PIECE_CHEST_WOOD" gives "piece_chest_wood").
        // Unknown names are returned unchanged so adding a not-yet-loaded prefab still works.
        internal static string ResolvePrefabName(string typed)
        {
            // Whitespace is trimmed before matching. The lookup is a linear scan of all scene
            // prefabs, and the first case-insensitive match supplies the returned casing.
            typed = typed.Trim();
            if ((UnityEngine.Object)ZNetScene.instance != null)
            {
                foreach (UnityEngine.GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if ((UnityEngine.Object)prefab != (UnityEngine.Object)null && string.Equals(prefab.name, typed, StringComparison.OrdinalIgnoreCase))
                    {
                        return prefab.name;
                    }
                }
            }
            return typed;
        }

        // Every container placeable; offered for tab-completion.
        internal static List<string> ContainerPrefabNames()
        {
            if (ZNetScene.instance == null)
            {
                return new List<string>();
            }
            // A prefab counts as a container only if it has both a Piece and a Container
            // component. The names are sorted case-insensitively for tab completion.
            return ZNetScene.instance.m_prefabs
                .Where(p => p != null && p.GetComponent<Piece>() != null && p.GetComponent<Container>() != null)
                .Select(p => p.name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Prints hints about why an edit for this name may not show up: global switches that are
        /// off, a name that matches no loaded prefab, or a prefab without snap points.
        /// </summary>
        internal static void NoteIfInactive(string name)
        {
            // The two settings checks are exclusive: the offsets note appears only when prefab
            // snapping itself is on.
            if (!ModSettings.PrefabsOn)
            {
                Print("Note: snap points are switched off right now ([General] Enable Mod / [Prefabs] Enable).");
            }
            else if (!ModSettings.OffsetsOn)
            {
                Print("Note: adjustments are switched off right now ([Offsets] Enable); they are saved but not applied.");
            }
            if (ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    Print("Note: no prefab named '" + name + "' is loaded right now - check the spelling.");
                }
                else if (ChestSnapPoints.Source(prefab) == null)
                {
                    Print("Note: '" + name + "' has no snap points yet. Run: chestsnap_add " + name);
                }
            }
            else if (!PrefabSets.Included.Contains(name))
            {
                Print("Note: '" + name + "' has no snap points yet. Run: chestsnap_add " + name);
            }
        }
    }

    internal class ListContainersCommand : ConsoleCommand
    {
        public override string Name { get { return "chestsnap_list"; } }
        public override string Help { get { return "Lists buildable container prefabs and whether they have snap points. Usage: chestsnap_list [name filter]"; } }

        public override void Run(string[] args)
        {
            // The list comes from loaded scene prefabs, so nothing can be listed from the main
            // menu.
            if ((UnityEngine.Object)ZNetScene.instance == (UnityEngine.Object)null)
            {
                CommandUtil.Print("Load into a world first (prefabs are not available in the main menu).");
                return;
            }
            // Only the first argument is used, as a case-insensitive substring filter. For
            // example, "wood" matches "piece_chest_wood".
            string filter = (args != null && args.Length > 0) ? args[0] : null;
            List<string> lines = new List<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (!(prefab == (UnityEngine.Object)null) && !((UnityEngine.Object)prefab.GetComponent<Piece>() == (UnityEngine.Object)null) && !((UnityEngine.Object)prefab.GetComponent<Container>() == (UnityEngine.Object)null) && (string.IsNullOrEmpty(filter) || prefab.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    string source = ChestSnapPoints.Source(prefab);
                    string marker = source != null ? ("snap points (" + source + ")") : "-";
                    // Containers that are not plain chests are flagged, for example those on ships
                    // or carts.
                    string note = ChestSnapPoints.IsPlainContainer(prefab) ? "" : "  [ship/cart]";
                    string adjusted = (SnapAdjustments.Get(prefab.name) != null) ? "  [adjusted]" : "";
                    // Names are padded to 32 columns so the markers line up. Longer names are not
                    // cut and simply push their markers right.
                    lines.Add(prefab.name.PadRight(32) + marker + note + adjusted);
                }
            }
            // Each line starts with the prefab name, so sorting the finished lines sorts them by
            // name.
            lines.Sort(StringComparer.OrdinalIgnoreCase);
            CommandUtil.Print("Buildable containers (" + lines.Count + "):");
            foreach (string line in lines)
            {
                CommandUtil.Print("  " + line);
            }
            CommandUtil.Print("Add one with: chestsnap_add <prefab_name>");
        }

        public override List<string> CommandOptionList() { return CommandUtil.ContainerPrefabNames(); }
    }

    internal class AddPrefabCommand : ConsoleCommand
    {
        public override string Name { get { return "chestsnap_add"; } }
        public override string Help { get { return "Adds a chest/container prefab to the snapping list (saved in the config). Usage: chestsnap_add <prefab_name>"; } }

        public override void Run(string[] args)
        {
            if (args == null || args.Length < 1)
            {
                CommandUtil.Print("Usage: chestsnap_add <prefab_name>   (see chestsnap_list)");
                return;
            }
            // The name is resolved to the game's casing before the duplicate check, so
            // "PIECE_CHEST_WOOD" and "piece_chest_wood" count as the same entry.
            string name = CommandUtil.ResolvePrefabName(args[0]);
            if (PrefabSets.Included.Contains(name))
            {
                CommandUtil.Print("'" + name + "' already gets snap points.");
                return;
            }
            // The unknown-prefab warning appears only when a scene exists to check against. In the
            // main menu the name is added without comment.
            if ((UnityEngine.Object)ZNetScene.instance != (UnityEngine.Object)null && (UnityEngine.Object)ZNetScene.instance.GetPrefab(name) == (UnityEngine.Object)null)
            {
                CommandUtil.Print("Warning: no prefab named '" + name + "' is currently loaded. Adding it anyway (names are case-insensitive).");
            }
            // The new list string is written back into the config entry's Value, which is where
            // the extra prefab names are stored.
            ModSettings.ExtraPrefabs.Value = PrefabNames.Append(ModSettings.ExtraPrefabs.Value, name);
            CommandUtil.Print("Added '" + name + "'. Existing chests update right away.");
            CommandUtil.Print("Tune where the points sit with chestsnap_show on / chestsnap_grow / chestsnap_shift / chestsnap_point.");
        }

        public override List<string> CommandOptionList()
        {
            // Tab completion offers only containers that do not yet get snap points.
            return CommandUtil.ContainerPrefabNames().Where(n => !PrefabSets.Included.Contains(n)).ToList();
        }
    }

    internal class RemovePrefabCommand : ConsoleCommand
    {
        public override string Name { get { return "chestsnap_remove"; } }
        public override string Help { get { return "Removes a prefab you added with chestsnap_add (or typed into ExtraPrefabs). Usage: chestsnap_remove <prefab_name>"; } }

        public override void Run(string[] args)
        {
            if (args == null || args.Length < 1)
            {
                CommandUtil.Print("Usage: chestsnap_remove <prefab_name>");
                return;
            }
            string name = CommandUtil.ResolvePrefabName(args[0]);
            // Only names on the extra list can be removed. Built-in chests get a pointer to
            // ExcludedPrefabs instead.
            if (!PrefabSets.ExtraSet.Contains(name))
            {
                if (PrefabSets.Included.Contains(name))
                {
                    CommandUtil.Print("'" + name + "' is a built-in chest. To turn it off, put it in ExcludedPrefabs in the config.");
                }
                else
                {
                    CommandUtil.Print("'" + name + "' is not on the extra list.");
                }
                return;
            }
            ModSettings.ExtraPrefabs.Value = PrefabNames.Remove(ModSettings.ExtraPrefabs.Value, name);
            CommandUtil.Print("Removed '" + name + "'. Existing chests update right away.");
            // Adjustments are stored apart from the extra list, so removing a prefab leaves them
            // in place.
            if (SnapAdjustments.Get(name) != null)
            {
                CommandUtil.Print("Its saved adjustments are kept; clear them with: chestsnap_reset " + name);
            }
        }

        public override List<string> CommandOptionList()
        {
            return PrefabSets.ExtraSet.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    // ----- Per-prefab adjustments (console) -----

    // Shared by chestsnap_shift and chestsnap_grow: same args, different field.
    internal abstract class BoxAdjustCommand : ConsoleCommand
    {
        protected abstract string What { get; }
        protected abstract string Explanation { get; }
        /// <summary>
        /// Each subclass writes the parsed vector into its own field of the prefab's adjustment
        /// record.
        /// </summary>
        protected abstract void Set(PrefabAdjust adj, Vector3 value);

        public override string Help { get { return Explanation + " Usage: " + Name + " <prefab_name> <x> <y> <z>   (meters; 0 0 0 clears it)"; } }

        public override void Run(string[] args)
        {
            // Needs a name plus three numbers. Parsing starts at index 1 because index 0 is the
            // prefab name.
            if (args == null || args.Length < 4 || !CommandUtil.TryParseVector(args, 1, out Vector3 value))
            {
                CommandUtil.Print("Usage: " + Name + " <prefab_name> <x> <y> <z>   (meters in the chest's own axes: +X right, +Y up, +Z front)");
                CommandUtil.Print(Explanation);
                return;
            }
            string name = CommandUtil.ResolvePrefabName(args[0]);
            // The edit lambda captures the parsed vector. A zero vector is still stored through
            // Set; it is only reported as cleared.
            SnapAdjustments.Edit(name, adj => Set(adj, value));
            CommandUtil.Print(name + ": " + What + (value == Vector3.zero ? " cleared." : " = " + CommandUtil.Fmt(value) + "."));
            CommandUtil.NoteIfInactive(name);
        }

        public override List<string> CommandOptionList() { return CommandUtil.ContainerPrefabNames(); }
    }

    internal class ShiftCommand : BoxAdjustCommand
    {
        public override string Name { get { return "chestsnap_shift"; } }
        protected override string What { get { return "shift"; } }
        protected override string Explanation { get { return "Moves all snap points of a chest together (use when the chest's box is off-center)."; } }
        protected override void Set(PrefabAdjust adj, Vector3 value) { adj.Shift = value; }
    }

    internal class GrowCommand : BoxAdjustCommand
    {
        public override string Name { get { return "chestsnap_grow"; } }
        protected override string What { get { return "grow"; } }
        protected override string Explanation { get { return "Adds to the snap box's half-size per axis: 0.05 = 10 cm bigger on that axis, negative shrinks it (use when the collider is oversized)."; } }
        protected override void Set(PrefabAdjust adj, Vector3 value) { adj.Grow = value; }
    }

    internal class PointCommand : ConsoleCommand
    {
        public override string Name { get { return "chestsnap_point"; } }
        public override string Help { get { return "Offsets one snap point of a chest. <point> is 1-14 (the Q/E order) or a name like top_front_left. Usage: chestsnap_point <prefab_name> <point> <x> <y> <z>   (meters; 0 0 0 clears it)"; } }

        public override void Run(string[] args)
        {
            if (args == null || args.Length < 5)
            {
                CommandUtil.Print("Usage: chestsnap_point <prefab_name> <point> <x> <y> <z>");
                CommandUtil.Print("<point> is 1-14 (Q/E order) or a name such as top_front_left. See: chestsnap_info <prefab_name>");
                return;
            }
            // TryFindPoint accepts a 1-14 number or a point name and returns a zero-based index.
            // The label below adds 1 back, so "3" prints as point 3.
            if (!SnapLayout.TryFindPoint(args[1], out int index))
            {
                CommandUtil.Print("Unknown point '" + args[1] + "'. Use 1-14 or a name such as top_front_left (see chestsnap_info).");
                return;
            }
            // The vector starts at args[2], after the prefab name and the point.
            if (!CommandUtil.TryParseVector(args, 2, out Vector3 offset))
            {
                CommandUtil.Print("Could not read x y z as numbers.");
                return;
            }
            string name = CommandUtil.ResolvePrefabName(args[0]);
            SnapAdjustments.Edit(name, adj =>
            {
                // A zero offset removes the point's entry instead of storing zero. That keeps the
                // Points map holding only real offsets, which chestsnap_info relies on to mark
                // them.
                if (offset == Vector3.zero)
                {
                    adj.Points.Remove(index);
                }
                else
                {
                    adj.Points[index] = offset;
                }
            });
            string label = (index + 1) + " (" + SnapLayout.Points[index].EnglishName + ")";
            CommandUtil.Print(name + ": point " + label + (offset == Vector3.zero ? " offset cleared." : " offset = " + CommandUtil.Fmt(offset) + "."));
            CommandUtil.NoteIfInactive(name);
        }

        public override List<string> CommandOptionList() { return CommandUtil.ContainerPrefabNames(); }
    }

    internal class ResetCommand : ConsoleCommand
    {
        public override string Name { get { return "chestsnap_reset"; } }
        public override string Help { get { return "Clears the saved adjustments of a chest, or only those of one point. Usage: chestsnap_reset <prefab_name> [point]"; } }

        public override void Run(string[] args)
        {
            if (args == null || args.Length < 1)
            {
                CommandUtil.Print("Usage: chestsnap_reset <prefab_name> [point]");
                return;
            }
            string name = CommandUtil.ResolvePrefabName(args[0]);
            // Returns early for names with no record, so Edit is never called to clear something
            // that does not exist.
            if (SnapAdjustments.Get(name) == null)
            {
                CommandUtil.Print("'" + name + "' has no saved adjustments.");
                return;
            }
            // A second argument limits the reset to one point's offset. Without it, shift, grow
            // and every point offset are cleared.
            if (args.Length >= 2)
            {
                if (!SnapLayout.TryFindPoint(args[1], out int index))
                {
                    CommandUtil.Print("Unknown point '" + args[1] + "'. Use 1-14 or a name such as top_front_left.");
                    return;
                }
                SnapAdjustments.Edit(name, adj => adj.Points.Remove(index));
                CommandUtil.Print(name + ": offset of point " + (index + 1) + " (" + SnapLayout.Points[index].EnglishName + ") cleared.");
            }
            else
            {
                SnapAdjustments.Edit(name, adj => { adj.Shift = Vector3.zero; adj.Grow = Vector3.zero; adj.Points.Clear(); });
                CommandUtil.Print(name + ": all adjustments cleared.");
            }
        }

        public override List<string> CommandOptionList() { return CommandUtil.ContainerPrefabNames(); }
    }

    internal class InfoCommand : ConsoleCommand
    {
        public override string Name { get { return "chestsnap_info"; } }
        public override string Help { get { return "Shows a chest's measured snap box, its adjustments and the final position of each snap point. Usage: chestsnap_info <prefab_name>"; } }

        public override void Run(string[] args)
        {
            if (args == null || args.Length < 1)
            {
                CommandUtil.Print("Usage: chestsnap_info <prefab_name>");
                return;
            }
            if ((UnityEngine.Object)ZNetScene.instance == (UnityEngine.Object)null)
            {
                CommandUtil.Print("Load into a world first (prefabs are not available in the main menu).");
                return;
            }
            string name = CommandUtil.ResolvePrefabName(args[0]);
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == (UnityEngine.Object)null)
            {
                CommandUtil.Print("No prefab named '" + name + "' is loaded. Try chestsnap_list.");
                return;
            }
            // The prefab's own name is used from here on, so the adjustment lookups use the game's
            // casing.
            string resolved = prefab.name;
            CommandUtil.Print(resolved + "  -  snap points: " + (ChestSnapPoints.Source(prefab) ?? "none (not on the list)"));
            // Without a measurable box there are no positions to show, so the adjustment details
            // are skipped.
            if (!ChestSnapPoints.TryGetLocalBounds(prefab.transform, out Bounds box))
            {
                CommandUtil.Print("  No colliders or meshes found, so no snap points can be placed.");
                return;
            }
            // Falls back to an empty PrefabAdjust so the shift/grow line and the offset lookups
            // work even when nothing is saved.
            PrefabAdjust adjustment = ChestSnapPoints_Adjust(resolved);
            CommandUtil.Print("  Measured box: center " + CommandUtil.Fmt(box.center) + "  size " + CommandUtil.Fmt(box.size));
            CommandUtil.Print("  shift " + CommandUtil.Fmt(adjustment.Shift) + "   grow " + CommandUtil.Fmt(adjustment.Grow));
            CommandUtil.Print("  Local positions (after adjustments):");
            // Each position comes from the measured box combined with whatever
            // SnapAdjustments.Active returns for this prefab. Element i is paired with
            // SnapLayout.Points[i] below.
            Vector3[] local = ChestSnapPoints.ComputePositions(box, SnapAdjustments.Active(resolved));
            for (int i = 0; i < local.Length; i++)
            {
                string line = "  " + (i + 1) + "  " + SnapLayout.Points[i].EnglishName + "  " + CommandUtil.Fmt(local[i]);
                // Only points that have their own saved offset get the extra note.
                if (adjustment.Points.TryGetValue(i, out Vector3 offset))
                {
                    line += "   [point offset " + CommandUtil.Fmt(offset) + "]";
                }
                CommandUtil.Print(line);
            }
        }

        private static PrefabAdjust ChestSnapPoints_Adjust(string name)
        {
            return SnapAdjustments.Get(name) ?? new PrefabAdjust();
        }

        public override List<string> CommandOptionList() { return CommandUtil.ContainerPrefabNames(); }
    }

    internal class ShowCommand : ConsoleCommand
    {
        public override string Name { get { return "chestsnap_show"; } }
        public override string Help { get { return "Shows/hides small spheres on all chest snap points (yellow = corners, cyan = face centers). Usage: chestsnap_show [on|off]"; } }

        public override void Run(string[] args)
        {
            // With no argument the command toggles. Otherwise on/1/true or off/0/false set the
            // state explicitly.
            bool show = !SnapMarkers.Enabled;
            if (args != null && args.Length > 0)
            {
                // Matching ignores case and surrounding spaces, so " ON " counts as on.
                string a = args[0].Trim().ToLowerInvariant();
                if (a == "on" || a == "1" || a == "true")
                {
                    show = true;
                }
                else if (a == "off" || a == "0" || a == "false")
                {
                    show = false;
                }
                else
                {
                    CommandUtil.Print("Usage: chestsnap_show [on|off]");
                    return;
                }
            }
            SnapMarkers.SetEnabled(show);
            CommandUtil.Print("Snap point markers " + (show ? "on" : "off") + ".");
        }

        public override List<string> CommandOptionList() { return new List<string> { "on", "off" }; }
    }
}
