using KydlCore.Core;
using KydlCore.Common;

namespace ChestSnapping
{
    /// <summary>
    /// Per-prefab tweaks to where a chest's snap points sit (shift / grow / single-point
    /// offsets saved in <c>PrefabAdjustments</c>). Gate: the master switch plus the "Enable Offsets"
    /// sub-toggle — off keeps the measured chest box as it is.
    /// </summary>
    internal sealed class AdjustmentsFeature : IFeature
    {
        internal const string FeatureId = "adjustments";
        public string Id { get { return FeatureId; } }
        internal static bool Running { get; private set; }

        /// <summary>
        /// Enabled state follows the OffsetsOn gate, so turning off the master switch also disables
        /// this feature.
        /// </summary>
        public bool IsEnabled() { return ModSettings.OffsetsOn; }

        public bool Start()
        {
            Running = true;
            ModLog.Verbose("AdjustmentsFeature: started");
            // Start and Stop both return true on success; Running lets other code check the
            // feature without holding an instance.
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("AdjustmentsFeature: stopped");
            return !Running;
        }
    }
}
