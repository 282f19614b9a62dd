using BepInEx.Configuration;
using ChestSnapping.Core;
using System.Collections;
using System.Reflection;

namespace ChestSnapping.Configuration
{
    /// <summary>
    /// ChestSnapping configuration. The actual BepInEx entries are exposed as public static fields for
    /// the rest of the mod; <see cref="Bind"/> attaches them to the plugin config. The switches of the
    /// older config layout are carried over as the defaults of the current ones.
    /// </summary>
    internal static class ModSettings
    {
        /// <summary>The plug-in's id, under which the hub keeps its page.</summary>
        internal const string Guid = Plugin.ModGuid;

        /// <summary>
        /// Master switch, shown first in the config UI. Off puts every chest back to vanilla behaviour
        /// (no snap points) — every other toggle is a sub-setting of it.
        /// </summary>
        public static ConfigEntry<bool> EnableMod;

        /// <summary>
        /// Sub-toggle under Enable Mod: the built-in chest prefab set plus ExtraPrefabs /
        /// AutoDetectContainers / ExcludedPrefabs / SnapRange / AlignRotation / VisibleBounds apply.
        /// Off removes the snap points.
        /// </summary>
        public static ConfigEntry<bool> PrefabsEnable;

        /// <summary>Comma-separated extra prefab names that should get snap points (modded chests etc.).</summary>
        public static ConfigEntry<string> ExtraPrefabs;

        /// <summary>Comma-separated prefab names that must NOT get snap points, even if built-in or auto-detected.</summary>
        public static ConfigEntry<string> ExcludedPrefabs;

        /// <summary>Snap points go on every buildable with a Container component on its root (ship and cart excluded).</summary>
        public static ConfigEntry<bool> AutoDetectContainers;

        /// <summary>
        /// How close a snap point of the held chest has to be to a snap point of another piece before it locks on.
        /// Vanilla uses 0.5 m for every piece, which makes chests fussy; a larger value finds the point sooner
        /// (1.0 suits chests). Only applies to chests.
        /// </summary>
        public static ConfigEntry<float> SnapRange;

        /// <summary>
        /// A chest that snaps to another chest keeps the quarter turns you chose, but takes over the other
        /// chest's rotation, so chests that only touch along an edge or a face are no longer refused for
        /// overlapping by a few degrees. Off: you rotate it yourself.
        /// </summary>
        public static ConfigEntry<bool> AlignRotation;

        /// <summary>
        /// Measure the chest's snap box from its colliders and its visible meshes (the closed lid),
        /// because some chests have a collider much smaller than what is visible, which made chests
        /// overlap. Off: colliders only.
        /// </summary>
        public static ConfigEntry<bool> VisibleBounds;

        /// <summary>On: every chest follows VisibleBounds. Off: each adjusted prefab follows its own Visible Bounds setting.</summary>
        public static ConfigEntry<bool> GlobalVisibleBounds;

        /// <summary>Sub-toggle under Enable Mod: per-prefab shift / grow / per-point tweaks apply. Off measures the chest box as it is.</summary>
        public static ConfigEntry<bool> OffsetsEnable;

        /// <summary>
        /// Per-prefab tweaks to the snap point positions. Edited with the console commands (chestsnap_shift /
        /// chestsnap_grow / chestsnap_point / chestsnap_reset) or by hand. Format: entries separated by ';',
        /// each "prefab: shift=x,y,z grow=x,y,z p5=x,y,z". Distances in metres along the chest's own axes
        /// (+X right, +Y up, +Z front); '.' is always the decimal separator.
        /// </summary>
        public static ConfigEntry<string> Adjustments;

        /// <summary>Comma-separated prefab names that have their own "Offsets - prefab" section.</summary>
        public static ConfigEntry<string> AdjustedPrefabs;

        /// <summary>
        /// Lets you place a chest on top of (or next to) another chest without a plank or floor in between.
        /// Vanilla refuses it — chests do not count as a building support.
        /// </summary>
        public static ConfigEntry<bool> StackingEnable;

        /// <summary>Verbose logging for bug reports. Off for normal play.</summary>
        public static ConfigEntry<bool> DebugLog;

        // Runtime gates shared by the patches: master switch + the matching sub-toggle.
        public static bool On => EnableMod == null || EnableMod.Value;
        /// <summary>
        /// The null checks make every gate read as on until Bind has run.
        /// </summary>
        public static bool PrefabsOn => Functions.IsOn(On, PrefabsEnable == null || PrefabsEnable.Value);
        public static bool OffsetsOn => Functions.IsOn(On, OffsetsEnable == null || OffsetsEnable.Value);
        public static bool StackingOn => Functions.IsOn(On, StackingEnable == null || StackingEnable.Value);

        /// <summary>
        /// Reads a switch of the older config layout, which BepInEx keeps as an orphaned entry once it is no
        /// longer bound. Takes section/key pairs and returns the first value that parses, otherwise true.
        /// </summary>
        private static bool Old(ConfigFile c, params string[] sectionAndKey)
        {
            // OrphanedEntries is looked up by reflection at any visibility; if it cannot be found,
            // every switch falls back to true.
            PropertyInfo orphanedProperty = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            IDictionary orphaned = orphanedProperty != null ? orphanedProperty.GetValue(c, null) as IDictionary : null;
            // Pairs are tried in order and the first value that parses wins. A trailing key
            // without a partner is ignored because of i + 1 < Length.
            for (int i = 0; orphaned != null && i + 1 < sectionAndKey.Length; i += 2)
            {
                var definition = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                if (orphaned.Contains(definition))
                {
                    bool value;
                    // A value that is not a string or does not parse as a bool moves on to the
                    // next pair instead of failing.
                    if (bool.TryParse((orphaned[definition] as string ?? "").Trim(), out value)) return value;
                }
            }
            // Without an old entry the switch defaults to on, so a fresh install starts with every
            // feature enabled.
            return true;
        }

        /// <summary>
        /// Binds every setting in this class to the plugin config, in its order.
        /// </summary>
        /// <param name="config">BepInEx config file.</param>
        internal static void Bind(ConfigFile config)
        {
            // Old only supplies the default. Once "Enable Mod" exists in the file, BepInEx keeps
            // the saved value and the orphaned one no longer matters.
            EnableMod = config.Bind(
                "General",
                "Enable Mod",
                Old(config, "General", "Enable mod", "General", "EnableAll"),
                ConfigOrder.First("Switches the whole mod on or off while playing. Off removes the snap points from every chest."));

            // This sits under General, but its default still comes from the older Prefabs/Enable
            // key.
            PrefabsEnable = config.Bind(
                "General",
                "Enable Prefabs",
                Old(config, "Prefabs", "Enable"),
                "Give chests snap points so they take part in Valheim's snap system (Q / E while placing). Off removes the snap points.");

            ExtraPrefabs = config.Bind(
                "Prefabs",
                "ExtraPrefabs",
                "",
                "Comma-separated prefab names of additional chests/containers that should get snap points (modded chests, or vanilla chests added in a future update). "
                + "Example: piece_chest_custom, MyMod_BigCrate. Run the console command 'chestsnap_list' to see candidate prefab names, "
                + "or 'chestsnap_add <prefab>' to add one without editing this file.");

            ExcludedPrefabs = config.Bind(
                "Prefabs",
                "ExcludedPrefabs",
                "",
                "Comma-separated prefab names that should NOT get snap points, even if they are in the built-in list or matched by AutoDetectContainers.");

            AutoDetectContainers = config.Bind(
                "Prefabs",
                "AutoDetectContainers",
                false,
                "If true, every buildable piece that has a Container component on its root object (and is not a ship or cart) "
                + "automatically gets snap points. Handy for modded chests, but may also catch things you do not "
                + "consider a chest - use ExcludedPrefabs to opt those out.");

            // BepInEx clamps values outside 0.5 to 3, so a hand-edited 10 becomes 3.
            SnapRange = config.Bind(
                "Prefabs",
                "SnapRange",
                1f,
                new ConfigDescription(
                    "How close (metres) a snap point of the chest you hold has to be to a snap point of another piece "
                    + "before it locks on. Vanilla uses 0.5 for everything, which makes chests hard to snap; 1.0 finds the point sooner. "
                    + "Only applies to chests (snap points on).",
                    new AcceptableValueRange<float>(0.5f, 3f)));

            AlignRotation = config.Bind(
                "Prefabs",
                "AlignRotation",
                true,
                "A chest that snaps to another chest takes over that chest's rotation (keeping the quarter turns you chose), so chests that only touch along an edge or a face are not refused for overlapping by a few degrees. Off: you rotate it yourself like in vanilla.");

            VisibleBounds = config.Bind(
                "Prefabs",
                "VisibleBounds",
                true,
                "Measure the chest box from its colliders AND its closed, visible meshes (not the open lid), because some chests (for example the Grausten chest) have a collider much smaller than what you see, so chests overlapped. Off: colliders only, like version 1.");

            GlobalVisibleBounds = config.Bind(
                "Prefabs",
                "Global Visible Bounds",
                true,
                "On: every chest follows VisibleBounds. Off: a prefab with an Offsets section follows its own Visible Bounds setting.");

            // The default is carried over from the older Offsets/Enable switch.
            OffsetsEnable = config.Bind(
                "General",
                "Enable Offsets",
                Old(config, "Offsets", "Enable"),
                "Apply the saved per-prefab adjustments (PrefabAdjustments) to where the snap points sit. Off uses the measured chest box as it is.");

            // SnapAdjustments.Load parses this text. Every console edit rewrites the whole value
            // in sorted, normalised form, so hand formatting is not kept.
            Adjustments = config.Bind(
                "Offsets",
                "PrefabAdjustments",
                "",
                "Per-prefab tweaks to where the snap points sit. Usually changed with the console commands "
                + "chestsnap_shift / chestsnap_grow / chestsnap_point / chestsnap_reset (use chestsnap_show on to see the points), but you can also edit it by hand. "
                + "Format: entries separated by ';', each 'prefab: shift=x,y,z grow=x,y,z p5=x,y,z'. Distances are in meters along the chest's own axes "
                + "(+X right, +Y up, +Z front), '.' is always the decimal separator. shift moves all points together. grow is added to the half-size of the snap box per axis "
                + "(0.05 = 10 cm bigger on that axis, negative = smaller). pN adds an offset to a single point, N = 1-14 in Q/E cycling order. "
                + "Example: MyMod_Crate: shift=0,0.05,0 grow=-0.02,0,-0.02 p5=0,0.1,0");

            AdjustedPrefabs = config.Bind(
                "Offsets",
                "Adjusted Prefabs",
                "",
                "Comma-separated prefab names that have their own [Offsets - prefab] section. Usually changed with the Offsets tab or the console commands.");

            // The default is carried over from the older Stacking/Enable switch.
            StackingEnable = config.Bind(
                "General",
                "Enable Stacking",
                Old(config, "Stacking", "Enable"),
                "Lets you place a chest on top of (or next to) another chest without a plank or floor in between. Vanilla refuses it because chests do not count as a building support. "
                + "Works for the chests of [Prefabs] (built-in, ExtraPrefabs, auto-detected). Off: vanilla behaviour.");

            // This is bound last, but ModLog reads it lazily through the predicate set in Awake,
            // so verbose lines start once it is bound and on.
            DebugLog = config.Bind(
                "DebugLog",
                "Enable",
                false,
                "Writes detailed lines to the BepInEx log (for bug reports). Leave off for normal play.");
        }
    }
}
