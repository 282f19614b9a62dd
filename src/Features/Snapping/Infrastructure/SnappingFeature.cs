/*
 * Feature gate for snapping. IsEnabled reports the PrefabsOn setting, and Start and Stop set a
 * static Running flag that other code can read without an instance. Start returns Running (true)
 * and Stop returns !Running (also true), so each reports that its change took effect.
 */
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using KydlCore.Common;
using KydlCore.Core;

namespace ChestSnapping.Features.Snapping.Infrastructure {
    /// <summary>
    /// The snapping feature: enabled while the prefab setting is on.
    /// </summary>
    internal sealed class SnappingFeature : IFeature {
        internal const string FeatureId = "snapping";

        internal static bool Running { get; private set; }
        public string Id => FeatureId;
        public bool IsEnabled() {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("SnappingFeature.IsEnabled(): prefabs on " + ModSettings.PrefabsOn);
            }
            bool enabled = ModSettings.PrefabsOn;
            if (RuleLog.IsOn()) {
                ModLog.Verbose("SnappingFeature.IsEnabled: returns " + enabled);
            }
            return enabled;
        }
        public bool Start() { Running = true; ModLog.Verbose("SnappingFeature: started (running " + Running + ", gate " + IsEnabled() + ")"); return Running; }
        public bool Stop()  { Running = false; ModLog.Verbose("SnappingFeature: stopped (running " + Running + ", gate " + IsEnabled() + ")"); return !Running; }
    }
}
