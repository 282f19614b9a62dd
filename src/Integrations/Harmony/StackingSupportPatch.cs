/*
 * Makes chests count as supports for one another in every WearNTear support test, not only while
 * placing. The transpiler rewrites each read of the m_supports field inside UpdateSupport into a
 * call to Supports. Supports receives the object the field was read from as the neighbour and the
 * WearNTear running UpdateSupport as self. It keeps the field's value when that is true or
 * stacking is off. Otherwise it answers whether both pieces are chests.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Snapping.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Integrations.Harmony;

/// <summary>Lets a chest count as a support for a chest resting on it in every
/// support test, by routing each read of a neighbour's m_supports in
/// UpdateSupport through <see cref="Supports"/>
/// </summary>
[HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
internal static class StackingSupportPatch
{
    /// <summary>Replaces every read of m_supports with a call to <see cref="Supports"/></summary>
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var replaced = 0;
        foreach (var instruction in instructions)
        {
            // Any m_supports load matches, whatever object it is read from. The object reference
            // already on the stack becomes Supports' first argument.
            if (instruction.opcode == OpCodes.Ldfld && instruction.operand == (object)SupportsField)
            {
                // In the instance method UpdateSupport, argument 0 is the WearNTear being updated.
                // It becomes Supports' second argument, self.
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    // a branch that jumped to the field read must land on the pushed argument
                    .MoveLabelsFrom(instruction);
                // The stack before this is neighbour, self. The call consumes both and pushes a
                // bool, just as ldfld consumed one reference and pushed a bool, so the following
                // IL is undisturbed.
                yield return new CodeInstruction(OpCodes.Call, SupportsMethod);
                ++replaced;
            }
            else
            {
                yield return instruction;
            }
        }
        // This only runs once Harmony has enumerated every instruction, so the count is final.
        ModLog.Verbose($"StackingSupportPatch: UpdateSupport patched, {replaced} read(s) of m_supports replaced");
    }
    
    /// <summary>The field's value when it is already set, stacking is off or there is no
    /// own piece; otherwise whether both pieces are chests</summary>
    internal static bool Supports(WearNTear neighbour, WearNTear self)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "StackingSupportPatch.Supports",
                message: $"StackingSupportPatch.Supports(neighbour={neighbour}, self={self})");
        }

        // A field that is already true short-circuits first, so stacking can only add supports and
        // never remove one.
        if (neighbour.m_supports || !ModSettings.StackingOn || self == null)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every(flow: RuleLog.StatusSeconds, key: "StackingSupportPatch.Supports:70",
                    message: $"StackingSupportPatch.Supports: returns the field " +
                        $"m_supports={neighbour.m_supports} - inputs " +
                        $"(neighbour={neighbour}, self={self}, stackingOn={ModSettings.StackingOn})");
            }

            return neighbour.m_supports;
            
        }

        // Example: a chest under a chest returns true even though the field is false. A chest
        // resting on a non-chest piece whose field is false stays false.
        var supports = ChestIdentity.IsChest(self.gameObject) && ChestIdentity.IsChest(neighbour.gameObject);
        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "StackingSupportPatch.Supports:53",
                message: $"StackingSupportPatch.Supports: returns {supports}");
        }

        return supports;



    }
    
    // Fields used by the transpiler
    static readonly System.Reflection.FieldInfo SupportsField = AccessTools.Field(typeof(WearNTear), nameof(WearNTear.m_supports));
    /// <summary>
    /// Both reflection handles are resolved once, when the class is first used. The transpiler
    /// compares against SupportsField by reference.
    /// </summary>
    static readonly System.Reflection.MethodInfo SupportsMethod = AccessTools.Method(typeof(StackingSupportPatch), nameof(Supports));



}
