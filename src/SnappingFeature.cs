/*
 * Adapts snapping and stacking to KydlCore's IFeature interface. IsEnabled reads the live setting
 * from ModSettings. Start and Stop only set a static Running flag and log the change. Each returns
 * true when the flag has reached the requested state.
 */
using KydlCore.Common;
using KydlCore.Core;

namespace ChestSnapping
{
    /// <summary>
    /// Snap points on chests and pots, exposed as a KydlCore feature.
    /// </summary>
    internal sealed class SnappingFeature : IFeature
    {
        internal const string FeatureId = "snapping";

        public string Id
        {
            get { return FeatureId; }
        }

        /// <summary>
        /// Static, so the flag is shared by every instance of this class and can be read without
        /// one.
        /// </summary>
        internal static bool Running { get; private set; }

        public bool IsEnabled()
        {
            return ModSettings.PrefabsOn;
        }

        public bool Start()
        {
            Running = true;
            ModLog.Verbose("SnappingFeature: started");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("SnappingFeature: stopped");
            return !Running;
        }
    }

    /// <summary>
    /// Chest stacking, exposed as a KydlCore feature.
    /// </summary>
    internal sealed class StackingFeature : IFeature
    {
        internal const string FeatureId = "stacking";

        public string Id
        {
            get { return FeatureId; }
        }

        /// <summary>
        /// This flag is separate from the snapping one, so the two features can run independently.
        /// </summary>
        internal static bool Running { get; private set; }

        public bool IsEnabled()
        {
            return ModSettings.StackingOn;
        }

        public bool Start()
        {
            Running = true;
            ModLog.Verbose("StackingFeature: started");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("StackingFeature: stopped");
            return !Running;
        }
    }
}
