/*
 * Registers the mod with the hub: a title, a Settings tab whose body is the config editor limited
 * to the sections in SettingsSections, and a group panel on the Offsets tab built by
 * AdjustmentsPage.Build, which takes a section name when AdjustmentKeys.PrefabOf returns non-null
 * for it. RegisterModPage returns true only when both the tab and the panel were accepted.
 * UnregisterModPage removes both, using the same SettingsId and OffsetsGroup ids.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using KydlCore.Ui;
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Adjustments.Domain;
using ChestSnapping.Presentation.Hub.Pages;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChestSnapping.Presentation.Hub.Registration
{
    // The Mod Hub registration and unregistration: one tab with the standard config editor,
    // and the prefab blocks handed to the hub's "Offsets" section tab.
    internal static class HubTabs
    {
        internal const string SettingsId = "settings";
        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle(ModSettings.Guid, "Chest Snapping");
            // The editor is built by a factory, so the hub calls it with the captured config and
            // section list when it needs the tab body. A null tab counts as a failed registration
            // below.
            KyTab settings = KyHub.AddTab(ModSettings.Guid, SettingsId, "Settings",
                () => KyHub.ConfigEntries(config, SettingsSections));
            // the hub draws the Offsets tab's panel, filtered to every AdjustmentKeys.SectionOf entry
            bool adj = KyHub.SetGroupPanel(ModSettings.Guid, OffsetsGroup, () => AdjustmentsPage.Build(config),
                s => AdjustmentKeys.PrefabOf(s) != null);
            ModLog.Verbose("HubTabs: settings tab " + (settings != null ? "registered" : "FAILED")
                           + ", prefab blocks panel on the Offsets tab " + (adj ? "registered" : "FAILED"));
            bool registered = settings != null && adj;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("HubTabs.RegisterModPage: returns {0}", registered));
            }
            return registered;
        }

        internal static bool UnregisterModPage()
        {
            KyHub.RemoveTab(ModSettings.Guid, SettingsId);
            KyHub.RemoveGroupPanel(ModSettings.Guid, OffsetsGroup);
            // Success is read back from HasTab on the settings tab alone, after both removal
            // calls.
            bool removed = !KyHub.HasTab(ModSettings.Guid, SettingsId);
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("HubTabs.UnregisterModPage: returns {0}", removed));
            }
            return removed;
        }

        internal const string OffsetsGroup = "Offsets";

        private static readonly string[] SettingsSections = { "General", "Prefabs", "Offsets", "Stacking", "DebugLog" };
    }
}
