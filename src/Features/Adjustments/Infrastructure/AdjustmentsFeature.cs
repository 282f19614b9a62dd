/*
 * Gates the per-prefab adjustments on the OffsetsOn setting, with Start and Stop setting a static
 * Running flag. Also defines PrefabAdjust, the in-memory form of one prefab's shift, grow and
 * per-point offsets. AdjustmentSections fills PrefabAdjust instances from the config entries and
 * caches only the non-empty ones.
 */
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using KydlCore.Common;
using KydlCore.Core;

namespace ChestSnapping.Features.Adjustments.Infrastructure {
    /// <summary>
    /// The per-prefab adjustments feature: enabled while the offsets setting is on.
    /// </summary>
    internal sealed class AdjustmentsFeature : IFeature {
        internal const string FeatureId = "adjustments";

        internal static bool Running { get; private set; }
        public string Id => FeatureId;
        public bool IsEnabled() {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentsFeature.IsEnabled(): offsets on " + ModSettings.OffsetsOn);
            }
            bool enabled = ModSettings.OffsetsOn;
            if (RuleLog.IsOn()) {
                ModLog.Verbose("AdjustmentsFeature.IsEnabled: returns " + enabled);
            }
            return enabled;
        }
        /// <summary>
        /// Start returns Running (true) and Stop returns !Running (also true), so each reports that
        /// its change took effect.
        /// </summary>
        public bool Start() { Running = true; ModLog.Verbose("AdjustmentsFeature: started (running " + Running + ", gate " + IsEnabled() + ")"); return Running; }
        public bool Stop() { Running = false; ModLog.Verbose("AdjustmentsFeature: stopped (running " + Running + ", gate " + IsEnabled() + ")"); return !Running; }
    }

    /// <summary>
    /// One prefab's offsets: shift moves all snap points together along the chest's own axes, grow
    /// widens or tightens the snap box on those axes, and each point offset is added to its point
    /// alone along those same axes. Values in metres; an all-zero instance is empty.
    /// </summary>
    internal sealed class PrefabAdjust {
        /// <summary>Half-side growth of the snap box on the chest's own axes, metres - X along the right, Y up, Z front.</summary>
        internal UnityEngine.Vector3 Grow;

        /// <summary>
        /// Unity's Vector3 == is approximate, so a shift or grow within about 1e-5 of zero counts
        /// as zero. AdjustmentSections.Read puts only nonzero offsets into Points, so an empty
        /// dictionary means no single point moves.
        /// </summary>
        internal bool IsEmpty => Shift == UnityEngine.Vector3.zero && Grow == UnityEngine.Vector3.zero && Points.Count == 0;

        /// <summary>Snap point index to its offset vector.</summary>
        internal readonly System.Collections.Generic.Dictionary<int, UnityEngine.Vector3> Points =
            new System.Collections.Generic.Dictionary<int, UnityEngine.Vector3>();

        /// <summary>Shift of all points together, metres - X along the right, Y up, Z front.</summary>
        internal UnityEngine.Vector3 Shift;
    }
}
