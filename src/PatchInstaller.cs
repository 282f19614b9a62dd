using System.Reflection;
using HarmonyLib;
using KydlCore.Common;

namespace ChestSnapping
{
    /// <summary>
    /// Installs this plugin's Harmony patches: PatchAll plus a patch log. The patches carry
    /// their own [HarmonyPatch] annotations.
    /// </summary>
    internal static class PatchInstaller
    {
        /// <summary>Apply every patch in the assembly. A Harmony failure is logged and reported as false.</summary>
        internal static bool Apply(Harmony harmony, Assembly assembly)
        {
            try
            {
                // Applies every class in the assembly that carries [HarmonyPatch].
                harmony.PatchAll(assembly);

                int n = 0;
                // Lists only the methods patched by this Harmony instance. The count is used for
                // logging alone.
                foreach (MethodBase m in harmony.GetPatchedMethods())
                {
                    n++;
                    ModLog.Verbose("PatchInstaller: patched " + m.DeclaringType + "." + m.Name);
                }

                ModLog.Verbose("PatchInstaller: Harmony patched " + n + " method(s)");
                return true;
            }
            catch (HarmonyException e)
            {
                ModLog.Error("PatchInstaller: Harmony PatchAll failed - chests get no snap points. "
                             + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }
    }
}
