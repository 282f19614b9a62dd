/*
 * Exercises the chestsnap console commands, which are registered only when the kydltools line
 * comes before load. Start prepares such a world with one wood chest at the origin and joins its
 * output to that of the test's own lines. Saved reads the config file, which shows that commands
 * store their changes. Most checks read the wood chest's first point, which starts at (-0.7, 0,
 * 0.4): half of the 1.4 width and 0.8 depth, at floor height.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Managers;
using Xunit;

namespace ChestSnapping.Tests
{
    public class CommandTests : PluginTest
    {
        private string Start(params string[] lines) =>
            Run("world", "kydltools", "load", "place piece_chest_wood 0 0 0") + "\n" + Run(lines);

        private string Saved => File.ReadAllText(Host.Config.ConfigFilePath);

        [Fact]
        public void List_ShowsEachChestPrefabAndItsSource()
        {
            string shown = Start("cmd chestsnap_list");
            Assert.Contains("piece_chest_wood                snap points (default)", shown);
            Assert.EndsWith("Add one with: chestsnap_add <prefab_name>", shown);
        }

        [Fact]
        public void List_WithTheDebugLogOn_StillListsAndWritesRuleLines_NoneWhenOff()
        {
            int start = ManualLogSource.Lines.Count;
            Start("cmd chestsnap_list");
            // Rule lines are recognised by the Functions.IsOn text. The log is shared by the whole
            // process, so only lines written after the recorded count are examined.
            Assert.DoesNotContain(ManualLogSource.Lines.Skip(start), l => l.Contains("Functions.IsOn"));
            int on = ManualLogSource.Lines.Count;
            Assert.Contains("piece_chest_wood                snap points (default)", Run("set DebugLog.Enable=true", "cmd chestsnap_list"));
            Assert.Contains(ManualLogSource.Lines.Skip(on), l => l.Contains("Functions.IsOn"));
        }

        [Fact]
        public void Add_SavesThePrefabAndGivesItPoints_UsageWithoutName()
        {
            // Only a piece placed after the add and an update shows the new points; the trailing
            // add with no name prints the usage line.
            string added = Start("cmd chestsnap_add wood_floor", "update", "place wood_floor 3 0 0", "cmd chestsnap_add");
            Assert.Contains("Added 'wood_floor'.", added);
            Assert.Contains("placed wood_floor at (3, 0, 0): 14 snap points", added);
            Assert.EndsWith("Usage: chestsnap_add <prefab_name>   (see chestsnap_list)", added);
            Assert.Contains("ExtraPrefabs = wood_floor", Saved);
        }

        [Fact]
        public void Remove_TakesAnAddedPrefabAway_RefusesABuiltIn()
        {
            // After removal and another update, a newly placed wood_floor has 0 points. A built-in
            // chest cannot be removed, and the reply points to ExcludedPrefabs instead.
            string removed = Start("cmd chestsnap_add wood_floor", "update", "cmd chestsnap_remove wood_floor", "update", "place wood_floor 3 0 0",
                "cmd chestsnap_remove piece_chest_wood");
            Assert.Contains("placed wood_floor at (3, 0, 0): 0 snap points", removed);
            Assert.EndsWith("'piece_chest_wood' is a built-in chest. To turn it off, put it in ExcludedPrefabs in the config.", removed);
        }

        [Fact]
        public void Shift_MovesAllPoints()
        {
            string shifted = Start("cmd chestsnap_shift piece_chest_wood 0 0.2 0", "update", "points piece_chest_wood");
            Assert.Contains("piece_chest_wood: shift = (0, 0.2, 0).", shifted);
            // Shift moves every point by the same vector, so the first point goes from y 0 to 0.2.
            Assert.EndsWith("first $chestsnap_bottom_front_left at (-0.7, 0.2, 0.4), 0 markers", shifted);
            Assert.Contains("Shift Y = 0.2", Saved);
        }

        [Fact]
        public void ShiftHook_WithAPaddedName_KeepsTheOtherAdjustments()
        {
            Start("cmd chestsnap_grow piece_chest_wood 0.1 0 0");
            // The hook trims the padded name and sets only Shift Y. The earlier grow of 0.1 stays,
            // so the box is 1.6 wide and the first point sits at x -0.8 and y 0.3.
            Assert.Equal("True", KydlCore.Common.TestHookRunner.Run("chestsnapping.adjustSetShiftY", " piece_chest_wood ", "0.3"));
            Assert.EndsWith("14 snap points, box (1.6, 0.9, 0.8), first $chestsnap_bottom_front_left at (-0.8, 0.3, 0.4), 0 markers", Run("update", "points piece_chest_wood"));
        }

        [Fact]
        public void Grow_WidensTheBox_UsageForAWordInsteadOfANumber()
        {
            // Grow adds the amount on each side: 0.1 in X turns the 1.4 width into 1.6. A word in
            // place of a number gives the usage line.
            string grown = Start("cmd chestsnap_grow piece_chest_wood 0.1 0 0", "update", "points piece_chest_wood", "cmd chestsnap_grow piece_chest_wood x");
            Assert.Contains("14 snap points, box (1.6, 0.9, 0.8)", grown);
            Assert.Contains("Usage: chestsnap_grow <prefab_name> <x> <y> <z>", grown);
        }

        [Fact]
        public void Point_MovesOnePoint_RefusesAnUnknownOne()
        {
            // Point 1 is Bottom Front Left, so its 0.1 offset in Y shows on the first point alone.
            // 99 lies outside 1-14 and is refused.
            string moved = Start("cmd chestsnap_point piece_chest_wood 1 0 0.1 0", "update", "points piece_chest_wood", "cmd chestsnap_point piece_chest_wood 99 0 0 0");
            Assert.Contains("piece_chest_wood: point 1 (Bottom Front Left) offset = (0, 0.1, 0).", moved);
            Assert.Contains("first $chestsnap_bottom_front_left at (-0.7, 0.1, 0.4)", moved);
            Assert.EndsWith("Unknown point '99'. Use 1-14 or a name such as top_front_left (see chestsnap_info).", moved);
        }

        [Fact]
        public void Reset_ClearsTheAdjustments()
        {
            // Reset returns the box to 1.4 wide and the first point to y 0. Without a prefab name
            // it prints the usage line.
            string reset = Start("cmd chestsnap_shift piece_chest_wood 0 0.2 0", "update", "cmd chestsnap_reset piece_chest_wood", "update", "points piece_chest_wood", "cmd chestsnap_reset");
            Assert.Contains("piece_chest_wood: all adjustments cleared.\n14 snap points, box (1.4, 0.9, 0.8), first $chestsnap_bottom_front_left at (-0.7, 0, 0.4)", reset);
            Assert.EndsWith("Usage: chestsnap_reset <prefab_name> [point]", reset);
        }

        [Fact]
        public void Info_ListsTheMeasuredBoxAndEveryPoint()
        {
            string info = Start("cmd chestsnap_info piece_chest_wood");
            // The center lies half the 0.9 height up, so the right center point, number 14, sits
            // at half the 1.4 width: (0.7, 0.45, 0).
            Assert.Contains("Measured box: center (0, 0.45, 0)  size (1.4, 0.9, 0.8)", info);
            Assert.EndsWith("14  Right Center  (0.7, 0.45, 0)", info);
        }

        [Fact]
        public void Show_TogglesTheMarkers()
        {
            // Markers follow the toggle at once. The points line reports 14 markers while they are
            // on and 0 after the second call, with no update between.
            string shown = Start("cmd chestsnap_show", "points piece_chest_wood", "cmd chestsnap_show", "points piece_chest_wood");
            Assert.Contains("Snap point markers on.\n14 snap points, box (1.4, 0.9, 0.8), first $chestsnap_bottom_front_left at (-0.7, 0, 0.4), 14 markers", shown);
            Assert.EndsWith("Snap point markers off.\n14 snap points, box (1.4, 0.9, 0.8), first $chestsnap_bottom_front_left at (-0.7, 0, 0.4), 0 markers", shown);
        }

        [Fact]
        public void WithoutKydlTools_NoCommandIsRegistered()
        {
            // The console's commands live for the whole process, as in the game; clear the ones earlier tests added.
            ((IDictionary)typeof(CommandManager).GetField("_commands", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(CommandManager.Instance)).Clear();
            // No kydltools line comes before load here, so the console does not know the command.
            Assert.EndsWith("> chestsnap_list\nunknown command", Run("world", "load", "cmd chestsnap_list"));
        }
    }
}
