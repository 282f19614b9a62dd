/*
 * Drives the chest registration API through host input lines and checks the printed replies. A
 * prefab registered by name gains its 14 snap points only after an update pass, and loses them
 * after unregistering and the next pass. Names match without regard to case.
 */
using Xunit;

namespace ChestSnapping.Tests
{
    public class ApiTests : PluginTest
    {
        [Fact]
        public void RegisteredPrefabGetsPointsAfterUpdate_UnregisterTakesThemAway()
        {
            // The crate is placed before it is registered, so it prints 0 points. Its 1x1x1 box
            // puts the first point at half the box each way, with y 0 at the floor: (-0.5, 0,
            // 0.5).
            string registered = Run("world", "load", "prefab my_crate 1 1 1", "place my_crate 0 0 0", "api register my_crate", "update", "points my_crate",
                "api ischest my_crate", "hook chestsnapping.source my_crate");
            Assert.Contains("placed my_crate at (0, 0, 0): 0 snap points\nRegisterChest(my_crate) -> True", registered);
            Assert.EndsWith("14 snap points, box (1, 1, 1), first $chestsnap_bottom_front_left at (-0.5, 0, 0.5), 0 markers\nIsChest(my_crate) -> True\nchestsnapping.source -> api", registered);

            Assert.EndsWith("UnregisterChest(my_crate) -> True\n0 snap points\nIsChest(my_crate) -> False",
                Run("api unregister my_crate", "update", "points my_crate", "api ischest my_crate"));
        }

        [Fact]
        public void NamesAreCaseInsensitive_BlankIsRefused()
        {
            // Registering before the prefab exists still gives points once update runs, and the
            // later unregister under another case is what the final lines answer after.
            string shown = Run("world", "load", "api register My_Crate", "prefab my_crate 1 1 1", "update", "place my_crate 0 0 0", "api unregister MY_CRATE",
                "api register", "api unregister", "api version");
            Assert.Contains("placed my_crate at (0, 0, 0): 14 snap points", shown);
            Assert.EndsWith("RegisterChest() -> False\nUnregisterChest() -> True\nApiVersion -> 1", shown);
        }
    }
}
