namespace ChestSnapping
{
    internal static class Functions
    {
        /// <summary>A sub-setting is on only while the master switch is on as well.</summary>
        internal static bool IsOn(bool enableAll, bool own)
        {
            // Both operands are already-computed bools, so the non-short-circuit & yields the same
            // result as &&.
            return enableAll & own;
        }
    }
}
