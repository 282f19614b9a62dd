/*
 * Checks that a held chest aimed at the top of a placed wood chest, 0.9 high, is valid, and that
 * the stacked chest is supported only while stacking is on. With stacking off, the ghost is
 * invalid and the stacked chest's support drops to 0.
 */
using Xunit;

namespace ChestSnapping.Tests
{
    public class StackingTests : PluginTest
    {
        [Fact]
        public void ChestOnChest_IsValidAndSupported_OnlyWhileStackingIsOn()
        {
            string on = Run("world", "load", "place piece_chest_wood 0 0 0", "ghost piece_chest_private", "aim 0 0.9 0", "frame",
                "place piece_chest_private 0 0.9 0", "support");
            Assert.Contains("ghost at (0, 0.9, 0), yaw 0, placement Valid", on);
            Assert.EndsWith("piece_chest_wood at (0, 0, 0) support 100, piece_chest_private at (0, 0.9, 0) support 75", on);

            string off = Run("set General.Enable Stacking=false", "ghost piece_chest_private", "frame", "support");
            Assert.Contains("placement Invalid", off);
            Assert.EndsWith("piece_chest_private at (0, 0.9, 0) support 0", off);
        }
    }
}
