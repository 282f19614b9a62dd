namespace ChestSnapping
{
    /// <summary>
    /// The pure rule behind chest stacking.
    /// </summary>
    internal static class StackingRules
    {
        /// <summary>
        /// Is this the one exception to the support rule? Both pieces are chests and the hit
        /// piece gives no support.
        /// </summary>
        internal static bool NeedsSupportOverride(bool ghostIsChest, bool hitIsChest, bool hitSupports)
        {
            // True only when all three hold: the ghost is a chest, the hit piece is a chest, and
            // the hit piece gives no support.
            return ghostIsChest && hitIsChest && !hitSupports;
        }
    }
}
