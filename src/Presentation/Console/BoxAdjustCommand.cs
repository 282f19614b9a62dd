/*
 * Two console commands, chestsnap_shift and chestsnap_grow, share one parse-and-store path held in
 * the abstract base. Run checks for a prefab name plus three numbers read from argument index 1,
 * then resolves the name. It hands SnapAdjustments.Edit a delegate that calls the subclass's Set,
 * so each subclass writes exactly one field of the prefab's adjustment record. A zero vector is
 * stored like any other value and reported as cleared. Subclasses only supply the command name,
 * the reply label, the help text and the field to write.
 */
using System.Collections.Generic;
using ChestSnapping.Core;
using ChestSnapping.Features.Adjustments.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Presentation.Console
{
    // Base for the two chest-wide commands that take a prefab and an x y z value in meters: shift and grow
    internal abstract class BoxAdjustCommand : KyCommand
    {
        protected abstract string What { get; }
        protected abstract string Explanation { get; }
        /// <summary>
        /// Writes the parsed vector into the one field the command owns; it runs inside
        /// SnapAdjustments.Edit and touches no other part of the record.
        /// </summary>
        protected abstract void Set(PrefabAdjust adj, Vector3 value);

        public override string Help { get { return Explanation + " Usage: " + Name + " <prefab_name> <x> <y> <z>   (meters; 0 0 0 clears it)"; } }

        public override void Run(string[] args)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"BoxAdjustCommand.Run(args={args})");

            Vector3 offset;
            // The length check comes first, so TryParseVector is only asked to read indexes 1 to 3
            // when they exist.
            if (args == null || args.Length < 4 || !CommandUtil.TryParseVector(args, 1, out offset))
            {
                CommandUtil.Print("Usage: " + Name + " <prefab_name> <x> <y> <z>   (meters in the chest's own axes: +X right, +Y up, +Z front)");
                CommandUtil.Print(Explanation);
                if (RuleLog.IsOn()) ModLog.Verbose($"BoxAdjustCommand.Run: returns - inputs (args={args})");
                return;
            }

            string name = CommandUtil.ResolvePrefabName(args[0]);
            Vector3 value = offset;
            SnapAdjustments.Edit(name, delegate(PrefabAdjust a) { Set(a, value); });

            // Unity's Vector3 == is approximate, so a value within a tiny distance of zero is also
            // reported as cleared.
            CommandUtil.Print(name + ": " + What + (value == Vector3.zero ? " cleared." : " = " + CommandUtil.Fmt(value) + "."));
            CommandUtil.NoteIfInactive(name);
        }

        public override List<string> Options()
        {
            List<string> result = CommandUtil.ContainerPrefabNames();
            if (RuleLog.IsOn()) ModLog.Verbose($"BoxAdjustCommand.CommandOptionList: returns {result}");
            return result;
        }
    }

    // Moves the whole snap box of one chest
    internal class ShiftCommand : BoxAdjustCommand
    {
        public override string Name { get { return "chestsnap_shift"; } }
        protected override string What { get { return "shift"; } }
        protected override string Explanation { get { return "Moves all snap points of a chest together (use when the chest's box is off-center)."; } }

        protected override void Set(PrefabAdjust adj, Vector3 value)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ShiftCommand.Set(adj={adj}, value={value})");
            // Replaces any earlier shift outright; values do not add up across calls.
            adj.Shift = value;
        }
    }

    // Resizes the snap box; meters per axis
    internal class GrowCommand : BoxAdjustCommand
    {
        public override string Name { get { return "chestsnap_grow"; } }
        protected override string What { get { return "grow"; } }
        protected override string Explanation { get { return "Adds to the snap box's half-size per axis: 0.05 = 10 cm bigger on that axis, negative shrinks it (use when the collider is oversized)."; } }

        protected override void Set(PrefabAdjust adj, Vector3 value)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"GrowCommand.Set(adj={adj}, value={value})");
            // Like Shift, a new value replaces the old one instead of adding to it.
            adj.Grow = value;
        }
    }
}
