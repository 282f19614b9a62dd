/*
 * Rounds a requested yaw, in degrees, to the nearest of the four quarter turns around a target's
 * yaw. AlignedYaw takes the wrapped difference from Delta, rounds it to whole 90 degree steps,
 * adds those steps to the target yaw and wraps the sum into 0..360.
 */
using ChestSnapping.Core;

namespace ChestSnapping.Features.Snapping.Domain {
    /// <summary>
    /// Snaps the ghost's shown yaw to the target's yaw choices: the four quarter turns round the
    /// target's up axis, 90 degrees apart.
    /// </summary>
    internal static class ChestAlignment {
        private const float FullTurn = 360f;
        private const float HalfTurn = 180f;
        private const float Quarter = 90f;

        /// <summary>
        /// The yaw to show: the one of the four quarter turns, measured from the target's yaw, that is
        /// nearest to the ghost's requested yaw, in 0..360.
        /// </summary>
        internal static float AlignedYaw(float ghostYaw, float targetYaw) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("ChestAlignment.AlignedYaw", RuleLog.StatusSeconds, "ChestAlignment.AlignedYaw(ghostYaw=" + ghostYaw + ", targetYaw=" + targetYaw + ")");
            }
            // Example: ghost 55 and target 10 give a delta of 45, which is 0.5 steps, rounded away
            // from zero to 1, so the result is 100. Ghost 350 and target 10 give a delta of -20
            // and 0 steps, so the result is 10.
            float stepsToNearest = (float)System.Math.Round(Delta(ghostYaw, targetYaw) / Quarter,
                System.MidpointRounding.AwayFromZero);
            float aligned = targetYaw + stepsToNearest * Quarter;
            // % keeps the sign, so target -30 with -1 step gives -120, which the next step moves
            // to 240.
            aligned %= FullTurn;
            float result = aligned < 0f ? aligned + FullTurn : aligned;
            if (RuleLog.IsOn()) {
                RuleLog.Every("ChestAlignment.AlignedYaw:24", RuleLog.StatusSeconds, "ChestAlignment.AlignedYaw: returns " + result);
            }
            return result;
        }

        /// <summary>The smallest signed difference between two yaws, in -180..180.</summary>
        internal static float Delta(float a, float b) {
            if (RuleLog.IsOn()) {
                RuleLog.Every("ChestAlignment.Delta", RuleLog.StatusSeconds, "ChestAlignment.Delta(a=" + a + ", b=" + b + ")");
            }
            // C# % keeps the dividend's sign, so the remainder lies in -360..360 and one
            // correction brings it into range: a 10 and b 350 give -340, then 20. Exactly 180 and
            // -180 both pass unchanged.
            float delta = (a - b) % FullTurn;
            if (delta > HalfTurn) {
                delta -= FullTurn;
            }
            if (delta < -HalfTurn) {
                delta += FullTurn;
            }
            if (RuleLog.IsOn()) {
                RuleLog.Every("ChestAlignment.Delta:65", RuleLog.StatusSeconds, "ChestAlignment.Delta: returns " + delta);
            }
            return delta;
        }
    }
}
