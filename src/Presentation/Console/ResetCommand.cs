/*
 * Clears saved adjustments for a chest, either all of them or one point's offset. TryReadArgs
 * resolves the name and refuses names with no saved record. It reads an optional point into a
 * zero-based index, leaving -1 when no point is given. Run uses that -1 to choose between removing
 * one Points entry and wiping the record's shift, grow and point offsets. Both paths go through
 * SnapAdjustments.Edit.
 */
using System.Collections.Generic;
using ChestSnapping.Core;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Presentation.Console
{
    internal class ResetCommand : KyCommand
    {
        public override string Name { get { return "chestsnap_reset"; } }
        public override string Help { get { return "Clears the saved adjustments of a chest, or only those of one point. Usage: chestsnap_reset <prefab_name> [point]"; } }

        public override void Run(string[] args)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose($"ResetCommand.Run(args={args})");

            string name;
            int point;
            if (!TryReadArgs(args, out name, out point))
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose($"ResetCommand.Run: returns - inputs (args={args})");
                return;
            }

            // point is -1 unless a second argument named a valid point, so this branch handles the
            // single-point reset.
            if (point >= 0)
            {
                SnapAdjustments.Edit(name, delegate(PrefabAdjust a) { a.Points.Remove(point); });
                CommandUtil.Print(name + ": offset of point " + (point + 1).ToString() + " (" + SnapLayout.Points[point].EnglishName + ") cleared.");
                if (RuleLog.IsOn())
                    ModLog.Verbose($"ResetCommand.Run: returns - point {point + 1} of {name} cleared");
                return;
            }

            // The record's fields are zeroed and emptied in place; the record itself is not
            // removed.
            SnapAdjustments.Edit(name, delegate(PrefabAdjust a)
            {
                a.Shift = Vector3.zero;
                a.Grow = Vector3.zero;
                a.Points.Clear();
            });
            CommandUtil.Print(name + ": all adjustments cleared.");
        }

        private static bool TryReadArgs(string[] args, out string name, out int point)
        {
            name = null;
            // -1 marks that no point was given; a valid point is never negative because indexes
            // start at 0.
            point = -1;
            string error = null;
            if (args == null || args.Length < 1)
            {
                error = "Usage: chestsnap_reset <prefab_name> [point]";
            }
            else
            {
                name = CommandUtil.ResolvePrefabName(args[0]);
                // The saved-record check runs before the point is read, so a chest with nothing
                // saved reports that even when the point argument is also bad.
                if (SnapAdjustments.Get(name) == null)
                    error = "'" + name + "' has no saved adjustments.";
                else if (args.Length >= 2 && !SnapLayout.TryFindPoint(args[1], out point))
                    error = "Unknown point '" + args[1] + "'. Use 1-14 or a name such as top_front_left.";
            }
            if (error != null)
                CommandUtil.Print(error);
            bool result = error == null;
            if (RuleLog.IsOn())
                ModLog.Verbose($"ResetCommand.TryReadArgs: returns {result} (name={name}, point={point})");
            return result;
        }

        public override List<string> Options()
        {
            List<string> list = CommandUtil.ContainerPrefabNames();
            if (RuleLog.IsOn())
                ModLog.Verbose($"ResetCommand.CommandOptionList: returns {list}");
            return list;
        }
    }
}
