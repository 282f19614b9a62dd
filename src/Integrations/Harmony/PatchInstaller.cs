/*
 * Applies every Harmony patch class in the given assembly and reports whether any method ended up
 * patched. It counts by walking harmony.GetPatchedMethods and logging each method; the result is
 * true only when at least one was found. A HarmonyException is logged as an error and yields
 * false. Other exception types are not caught here.
 */
using System.Reflection;
using HarmonyLib;
using ChestSnapping.Core;
using KydlCore.Common;

namespace ChestSnapping.Integrations.Harmony
{
    internal static class PatchInstaller
    {
        internal static bool Apply(HarmonyLib.Harmony harmony, Assembly assembly)
        {
            int patched = 0;
            bool result = false;
            try
            {
                harmony.PatchAll(assembly);
                foreach (MethodBase original in harmony.GetPatchedMethods())
                {
                    patched++;
                    ModLog.Verbose("PatchInstaller: patched " + original.DeclaringType?.ToString() + "." + original.Name);
                }
                // Zero patched methods counts as failure even when PatchAll raised nothing.
                result = patched > 0;
                ModLog.Verbose("PatchInstaller: Harmony patched " + patched.ToString() + " method(s), returns " + result.ToString());
                return result;
            }
            catch (HarmonyException e)
            {
                ModLog.Error("PatchInstaller: Harmony PatchAll failed - chests get no snap points. " + e.GetType().Name + ": " + e.Message);
                if (RuleLog.IsOn())
                    ModLog.Every("PatchInstaller.Apply:37", RuleLog.StatusSeconds, $"{nameof(PatchInstaller)}.{nameof(Apply)}: returns {result} after {patched} patched method(s) - inputs " + $"(harmony={harmony}, assembly={assembly})");
                return result;
            }
        }
    }
}
