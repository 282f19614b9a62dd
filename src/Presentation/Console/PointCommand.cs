/*
 * Sets or clears the offset of a single snap point of one chest. TryReadArgs checks for five
 * arguments and turns the point token into a zero-based index through SnapLayout.TryFindPoint. It
 * then parses the vector, printing only the first problem it finds. Run edits the prefab's Points
 * map: a zero vector removes that point's entry, and any other vector replaces it. The reply shows
 * the point one-based with its layout name, matching the numbering in the help text.
 */
using System.Collections.Generic;
using ChestSnapping.Core;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Presentation.Console
{
    internal class PointCommand : KyCommand
    {
        /// <summary>
        /// Index where x y z begin: args[0] is the prefab and args[1] the point.
        /// </summary>
        private const int VectorArg = 2;

        public override string Name { get { return "chestsnap_point"; } }
        public override string Help { get { return "Offsets one snap point of a chest. <point> is 1-14 (the Q/E order) or a name like top_front_left. Usage: chestsnap_point <prefab_name> <point> <x> <y> <z>   (meters; 0 0 0 clears it)"; } }

        public override void Run(string[] args)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose($"PointCommand.Run(args={args})");

            Vector3 offset;
            int index;
            if (!TryReadArgs(args, out index, out offset))
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose($"PointCommand.Run: returns - inputs (args={args})");
                return;
            }

            string name = CommandUtil.ResolvePrefabName(args[0]);
            SnapAdjustments.Edit(name, delegate(PrefabAdjust a)
            {
                // Zero removes the key instead of storing a zero, so this command never leaves a
                // zero entry in Points.
                if (offset == Vector3.zero) a.Points.Remove(index);
                else a.Points[index] = offset;
            });

            // index is zero-based; adding one gives the 1-14 numbering, e.g. index 0 prints as
            // point 1.
            string label = (index + 1).ToString() + " (" + SnapLayout.Points[index].EnglishName + ")";
            CommandUtil.Print(name + ": point " + label + (offset == Vector3.zero ? " offset cleared." : " offset = " + CommandUtil.Fmt(offset) + "."));
            CommandUtil.NoteIfInactive(name);
        }

        private static bool TryReadArgs(string[] args, out int index, out Vector3 value)
        {
            index = 0;
            value = Vector3.zero;
            string error = null;
            // Prefab, point and three coordinates make at least five arguments.
            if (args == null || args.Length < 1 + 1 + 3)
            {
                CommandUtil.Print("Usage: chestsnap_point <prefab_name> <point> <x> <y> <z>");
                error = "<point> is 1-14 (Q/E order) or a name such as top_front_left. See: chestsnap_info <prefab_name>";
            }
            else if (!SnapLayout.TryFindPoint(args[1], out index))
            {
                error = "Unknown point '" + args[1] + "'. Use 1-14 or a name such as top_front_left (see chestsnap_info).";
            }
            else if (!CommandUtil.TryParseVector(args, VectorArg, out value))
            {
                error = "Could not read x y z as numbers.";
            }
            if (error != null)
                CommandUtil.Print(error);
            bool result = error == null;
            if (RuleLog.IsOn())
                ModLog.Verbose($"PointCommand.TryReadArgs: returns {result} (index={index}, value={value})");
            return result;
        }

        public override List<string> Options()
        {
            List<string> list = CommandUtil.ContainerPrefabNames();
            if (RuleLog.IsOn())
                ModLog.Verbose($"PointCommand.CommandOptionList: returns {list}");
            return list;
        }
    }
}
