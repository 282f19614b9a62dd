using System;
using System.Collections.Generic;

namespace ChestSnapping
{
    /// <summary>
    /// The lists deciding which placed pieces get snap points. Rebuilt from config, so the
    /// hot path is a HashSet lookup.
    /// </summary>
    internal static class PrefabSets
    {
        /// <summary>The built-in set. Also the baseline for the config list.</summary>
        internal static readonly string[] DefaultPrefabs = new[]
        {
            "piece_chest_wood", "piece_chest", "piece_chest_private",
            "piece_chest_blackmetal", "piece_chest_grausten", "piece_chest_warderobe",
            "piece_chest_barrel",
            "piece_pot1", "piece_pot1_cracked", "piece_pot1_red",
            "piece_pot2", "piece_pot2_cracked", "piece_pot2_red",
            "piece_pot3", "piece_pot3_cracked", "piece_pot3_red",
        };

        /// <summary>Everything that gets snap points (defaults + extra).</summary>
        internal static HashSet<string> Included = new HashSet<string>(DefaultPrefabs, StringComparer.OrdinalIgnoreCase);

        /// <summary>The extra-prefabs config list, tracked separately.</summary>
        internal static HashSet<string> ExtraSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Excluded overrides every other source, including api-registered names and auto-detect.
        /// </summary>
        internal static HashSet<string> Excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each set is built in full and then swapped in, never changed in place, so a lookup
        /// always sees a complete set.
        /// </summary>
        internal static void Rebuild()
        {
            ExtraSet = PrefabNames.Parse(ModSettings.ExtraPrefabs.Value);
            Excluded = PrefabNames.Parse(ModSettings.ExcludedPrefabs.Value);

            // Extras are unioned on top of the built-in list, so an extra name is in both Included
            // and ExtraSet.
            var included = new HashSet<string>(DefaultPrefabs, StringComparer.OrdinalIgnoreCase);
            included.UnionWith(ExtraSet);
            Included = included;

            // Adjustments are reloaded together with the name lists.
            SnapAdjustments.Load(ModSettings.Adjustments.Value);
        }
    }
}
