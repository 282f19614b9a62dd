/*
 * Checks plug-in start-up and shutdown. Loading starts the snapping, stacking and adjustments
 * features, a config edit on disk takes effect only after an update pass, and destroying the
 * plug-in removes the hub tab and panel.
 */
using Xunit;

namespace ChestSnapping.Tests
{
    public class BootstrapTests : PluginTest
    {
        [Fact]
        public void Awake_InstallsFeatures_DiskEditStopsStacking_DestroyUninstalls()
        {
            string started = Run("world", "load", "hook chestsnapping.featureRunning snapping", "hook chestsnapping.featureRunning stacking",
                "hook chestsnapping.featureRunning adjustments");
            Assert.Equal(3, Count(started, "-> True"));

            string edited = Run("edit General.Enable Stacking=false", "update", "hook chestsnapping.featureRunning stacking", "api stacking");
            Assert.Contains("featureRunning -> False", edited);
            Assert.Contains("IsStackingOn() -> False", edited);

            Assert.Contains("settings tab no, offsets panel no", Run("destroy", "hub"));
        }

        [Fact]
        public void DiskEditWithoutUpdate_ChangesNothing()
        {
            Assert.EndsWith("IsStackingOn() -> True", Run("world", "load", "edit General.Enable Stacking=false", "api stacking"));
        }

        /// <summary>
        /// Counts matches by splitting: two matches give three pieces, so the result is pieces
        /// minus one.
        /// </summary>
        private static int Count(string text, string part) => text.Split(part).Length - 1;
    }
}
