/*
 * Checks how chests get snap points and how a held chest snaps to them. Points come from each
 * chest's measured box. A ghost line picks a held piece, and a frame line runs one placement pass.
 * Config changes, whether set in memory or edited on disk, take effect on pieces placed after an
 * update.
 */
using Xunit;

namespace ChestSnapping.Tests
{
    public class SnappingTests : PluginTest
    {
        [Fact]
        public void ChestGetsPointsOnItsBox_NonChestNone()
        {
            string placed = Run("world", "load", "place piece_chest_wood 0 0 0", "place piece_chest 3 0 0", "place wood_floor 6 0 0");
            // The wood chest's box is 1.4 by 0.9 by 0.8, so its first point lies at (-0.7, 0,
            // 0.4). wood_floor is not a chest and gets none.
            Assert.Contains("piece_chest_wood at (0, 0, 0): 14 snap points, box (1.4, 0.9, 0.8), first $chestsnap_bottom_front_left at (-0.7, 0, 0.4)", placed);
            Assert.Contains("piece_chest at (3, 0, 0): 14 snap points, box (1.8, 1.1, 1)", placed);
            Assert.Contains("wood_floor at (6, 0, 0): 0 snap points", placed);
        }

        [Fact]
        public void HeldChestTakesTheChestsRotation_UnlessAlignRotationIsOff()
        {
            string aligned = Run("world", "load", "place piece_chest_wood 0 0 0 30", "ghost piece_chest_private", "aim 0.9 0.5 0.2", "frame");
            // The ghost takes the 30 degree yaw of the chest it snaps to. Once AlignRotation is
            // off, it keeps yaw 0.
            Assert.EndsWith("ghost at (0.81, 0, -0), yaw 30, placement Valid", aligned);
            Assert.EndsWith("yaw 0, placement Valid", Run("set Prefabs.AlignRotation=false", "ghost piece_chest_private", "frame"));
        }

        [Fact]
        public void SnapRangeReachesFartherThanTheGames_UpToTheSetting()
        {
            // Both chests are 1.4 wide, so side by side the ghost's center lands at 0.7 + 0.7 =
            // 1.4. With SnapRange 0.5, the same aim is left unsnapped at 2.05.
            Assert.EndsWith("ghost at (1.4, 0, 0), yaw 0, placement Valid",
                Run("world", "load", "place piece_chest_wood 0 0 0", "ghost piece_chest_private", "aim 2.05 0 0", "frame"));
            Assert.EndsWith("ghost at (2.05, 0, 0), yaw 0, placement Valid", Run("set Prefabs.SnapRange=0.5", "ghost piece_chest_private", "frame"));
        }

        [Fact]
        public void PrefabOffsetsInTheConfig_MoveThePointsAfterRefresh()
        {
            // Adding piece_chest in the hub gives it the Offsets - piece_chest section that the
            // next lines change.
            Run("world", "load", "hub add piece_chest");
            Assert.Contains("box (1.8, 1.1, 1), first $chestsnap_bottom_front_left at (-0.9, 0.2, 0.5)",
                Run("edit Offsets - piece_chest.Shift Y=0.2", "update", "place piece_chest 0 0 0"));
            // Grow X 0.4 adds to each side, so the width becomes 1.8 + 0.8 = 2.6 and the first
            // point moves to x -1.3. The earlier Shift Y 0.2 stays.
            Assert.Contains("box (2.6, 1.1, 1), first $chestsnap_bottom_front_left at (-1.3, 0.2, 0.5)",
                Run("set Offsets - piece_chest.Grow X=0.4", "update", "place piece_chest 0 0 0"));
        }

        [Fact]
        public void PrefabSettings_DecideWhichPiecesAreChests()
        {
            Run("world", "load", "prefab my_box 1 1 1 chest", "place my_box 0 0 0", "place piece_chest_wood 3 0 0", "place wood_floor 6 0 0");
            Assert.Contains("chestsnapping.source -> auto\n14 snap points",
                Run("set Prefabs.AutoDetectContainers=true", "update", "hook chestsnapping.source my_box", "points my_box"));
            string after = Run("set Prefabs.ExcludedPrefabs=piece_chest_wood", "set Prefabs.AutoDetectContainers=false", "set Prefabs.ExtraPrefabs=wood_floor", "update",
                "points piece_chest_wood", "points my_box", "points wood_floor");
            // The three lines answer for piece_chest_wood (now excluded), my_box (no longer
            // auto-detected) and wood_floor (now an extra prefab, with a 2 by 0.5 by 2 box).
            Assert.EndsWith("0 snap points\n0 snap points\n14 snap points, box (2, 0.5, 2), first $chestsnap_bottom_front_left at (-1, 0, 1), 0 markers", after);
            Assert.EndsWith("0 snap points", Run("set General.Enable Mod=false", "update", "points wood_floor"));
        }

        [Fact]
        public void ConfigManagerOrder_PutsEnableModFirst_AndPointNamesAreLocalized()
        {
            string shown = Run("world", "load", "order", "loc $chestsnap_top_center");
            // Enable Mod carries order 1000, so a config manager lists it first.
            Assert.Contains("[General] Enable Mod(1000), Enable Prefabs(-)", shown);
            Assert.EndsWith("$chestsnap_top_center -> Top Center", shown);
        }
    }
}
