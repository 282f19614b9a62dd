/*
 * Checks the hub with kydltools loaded. Adding a prefab block to the offsets panel lets a shift
 * for that chest apply after an update, and removing the block drops the shift back to y 0.
 * Destroying the plug-in removes both the settings tab and the panel.
 */
using Xunit;

namespace ChestSnapping.Tests
{
    public class HubTests : PluginTest
    {
        [Fact]
        public void OffsetsPanel_AddAndRemoveChangeTheConfigAndThePoints()
        {
            Assert.EndsWith("hub: settings tab yes, offsets panel yes, blocks []", Run("world", "kydltools", "load", "hub"));
            string added = Run("hub add piece_chest_wood", "cmd chestsnap_shift piece_chest_wood 0 0.2 0", "update", "place piece_chest_wood 0 0 0");
            Assert.StartsWith("hub: settings tab yes, offsets panel yes, blocks [piece_chest_wood]", added);
            Assert.EndsWith("first $chestsnap_bottom_front_left at (-0.7, 0.2, 0.4), 0 markers", added);

            string removed = Run("hub remove piece_chest_wood", "update", "place piece_chest_wood 0 0 0");
            Assert.StartsWith("hub: settings tab yes, offsets panel yes, blocks []", removed);
            Assert.EndsWith("first $chestsnap_bottom_front_left at (-0.7, 0, 0.4), 0 markers", removed);
            Assert.Equal("plug-in destroyed\nhub: settings tab no, offsets panel no, blocks []", Run("destroy", "hub"));
        }
    }
}
