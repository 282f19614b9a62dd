/*
 * Runs the plug-in's test hooks through host input lines and checks their replies. The self-test
 * passes in a world and skips its world checks without one. Hooks answer from the live placed
 * pieces and prefabs, and problems come back as FAIL replies.
 */
using Xunit;

namespace ChestSnapping.Tests
{
    public class SelfTestTests : PluginTest
    {
        [Fact]
        public void SelfTest_PassesInAWorld()
        {
            // Splitting on ': PASS: ' and counting the pieces minus one gives the number of
            // passing checks, three here.
            Assert.Equal(3, Run("world", "load", "hook chestsnapping.selftest").Split(": PASS: ").Length - 1);
        }

        [Fact]
        public void SelfTest_SkipsTheWorldChecksWithoutAWorld()
        {
            Assert.EndsWith("World_DefaultChestsExist: SKIP: no world\nWorld_SnapPointsOnWoodChest: SKIP: no world", Run("load", "hook chestsnapping.selftest"));
        }

        [Fact]
        public void ModHooks_AnswerFromTheLiveState_MissingPrefabIsAHookFailure()
        {
            string answers = Run("world", "load", "hook chestsnapping.tabRegistered settings", "hook chestsnapping.ghostPoints piece_chest_wood",
                "hook chestsnapping.ghostPoints wood_floor", "hook chestsnapping.source piece_chest_wood", "hook chestsnapping.ghostPoints no_such");
            // Output before the first hook reply is cut off. wood_floor is not a chest, so it
            // shows 0 ghost points.
            Assert.Equal("chestsnapping.tabRegistered -> True\nchestsnapping.ghostPoints -> 14\nchestsnapping.ghostPoints -> 0\nchestsnapping.source -> default\n"
                + "chestsnapping.ghostPoints -> FAIL: prefab no_such not found (no world loaded?)", answers.Substring(answers.IndexOf("chestsnapping.")));
        }

        [Fact]
        public void PlacementStatus_LeavesNoCloneBehind_EvenWhenTheAimedPieceIsMissing()
        {
            // Split('\n', 4) yields at most four parts, so [3] holds everything after the third
            // line, which here is the two hook replies.
            Assert.Equal("chestsnapping.placementStatus -> FAIL: no placed piece piece_chest near the player\nchestsnapping.liftPieces -> levelled 1",
                Run("world", "load", "place piece_chest_wood 0 0 0", "hook chestsnapping.placementStatus piece_chest_wood piece_chest", "hook chestsnapping.liftPieces piece_chest_wood 0")
                    .Split('\n', 4)[3]);
        }

        [Fact]
        public void ClearArea_RemovesThePiecesNearThePlayerOnly()
        {
            string cleared = Run("world", "load", "place piece_chest_wood 1 0 0", "place piece_chest_private 10 0 0", "hook chestsnapping.clearArea 5",
                "points piece_chest_wood", "points piece_chest_private", "hook chestsnapping.areaBusy");
            // Only the wood chest at x 1 lies within radius 5, so it is gone while the private
            // chest at x 10 keeps its 14 points. areaBusy False shows the clearing has finished.
            Assert.EndsWith("chestsnapping.clearArea -> started\nno placed piece_chest_wood\n14 snap points, box (1.4, 0.9, 0.8), first $chestsnap_bottom_front_left at (-0.7, 0, 0.4), 0 markers\n"
                + "chestsnapping.areaBusy -> False", cleared);
        }

        [Fact]
        public void StackAndPlacedHooks_PlaceMeasureAndClearRealPieces()
        {
            string stacked = Run("world", "load", "place piece_chest_wood 0 0 0", "hook chestsnapping.stackNew piece_chest_private piece_chest_wood 0",
                "hook chestsnapping.stackNew piece_chest_private piece_chest_wood 0", "hook chestsnapping.stackNew piece_chest_private piece_chest_wood 1",
                "support", "hook chestsnapping.stackedSupported", "hook chestsnapping.placedStatus");
            // Both stackNew calls with index 0 build on the one wood chest. Index 1 fails because
            // only one is placed.
            Assert.Contains("chestsnapping.stackNew -> no placed piece_chest_wood with index 1 (found 1)", stacked);
            Assert.EndsWith("chestsnapping.stackedSupported -> True\nchestsnapping.placedStatus -> 2 placed, 2 alive, 2 supported", stacked);

            // The two new chests were both stacked on the same base chest and overlap each other.
            // The layout check wants 8 placed chests.
            Assert.Equal("chestsnapping.placedVisibleOverlap -> max overlap 0.800 (#0 x #1)\nchestsnapping.placedLayout -> need 8 placed chests, have 2",
                Run("hook chestsnapping.placedVisibleOverlap", "hook chestsnapping.placedLayout"));
            Assert.Equal("chestsnapping.placedClear -> 2\nchestsnapping.stackedExists -> False\nchestsnapping.placedStatus -> 0 placed, 0 alive, 0 supported",
                Run("hook chestsnapping.placedClear", "hook chestsnapping.stackedExists", "hook chestsnapping.placedStatus"));
        }
    }
}
