using System;

namespace ChestSnapping
{
    /// <summary>
    /// While a chest is being held, gives it the placed chest's rotation plus the quarter turns you
    /// chose — so chests that only touch along an edge or a face are not refused over a few degrees
    /// of drift.
    /// </summary>
    internal static class ChestAlignment
    {
        private const float Quarter = 90f;

        /// <summary>
        /// The yaw the ghost should have: the target's yaw, kept in quarter-turn distance from where
        /// the ghost currently points (so the chosen pose is preserved while it is still held).
        /// </summary>
        internal static float AlignedYaw(float ghostYaw, float targetYaw)
        {
            // Example: ghost 100, target 5 gives delta 95, 95/90 rounds to 1, so the result is 95.
            // Ghost 140, target 5 gives 135/90 = 1.5, which rounds away from zero to 2, so the
            // result is 185.
            float steps = (float)Math.Round(Delta(ghostYaw, targetYaw) / Quarter, MidpointRounding.AwayFromZero);
            float yaw = targetYaw + steps * Quarter;
            // C# % keeps the sign of the dividend, so negative results are moved into [0, 360) on
            // the next line.
            yaw %= 360f;
            return yaw < 0f ? yaw + 360f : yaw;
        }

        /// <summary>Signed angle from b to a, wrapped to [-180, 180].</summary>
        internal static float Delta(float a, float b)
        {
            // Example: Delta(350, 10) gives 340, which wraps to -20; Delta(10, 350) gives -340,
            // which wraps to 20.
            float d = (a - b) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }
    }
}
