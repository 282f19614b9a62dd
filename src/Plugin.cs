/*
 * Sets up the mod when BepInEx loads it and keeps it in step with config changes for the rest of
 * the session. Awake runs first: it starts logging, binds the settings, builds the prefab set,
 * installs the installer and the Harmony patches, and subscribes to setting changes. Start then
 * adds console commands, but only when KydlTools is present. Each frame, Update picks up edits to
 * the config file and queued refresh requests, then rebuilds the prefab set and the snap points
 * once. OnDestroy undoes all of this in reverse order.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ChestSnapping.Bootstrap;
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Snapping.Infrastructure;
using ChestSnapping.Integrations.Api;
using ChestSnapping.Integrations.Harmony;
using ChestSnapping.Presentation.Console;
using HarmonyLib;
using Jotunn.Managers;
using KydlCore.Common;
using System;
using System.IO;
using System.Reflection;

namespace ChestSnapping
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.jotunn.jotunn")]
    [BepInDependency("com.velvemex.KydlCore", "1.1.1")]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.VersionCheckOnly, Jotunn.Utils.VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.velvemex.ChestSnapping";
        public const string ModName = "ChestSnapping";
        private const string KydlToolsGuid = "com.velvemex.KydlTools";
        public const string ModVersion = "2.1.1";

        private Harmony _harmony;
        private ConfigReloader _cfgWatcher;
        private ModInstaller _installer;
        /// <summary>
        /// Set by the SettingChanged handler and cleared in Update. Several changes in the same
        /// frame therefore lead to a single refresh.
        /// </summary>
        private volatile bool _refreshQueued;

        private void Awake()
        {
            // Checks for null because ModLog is started before ModSettings.Bind assigns DebugLog,
            // so any logging before the bind sees debug as off.
            Func<bool> debugOn = () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value;
            ModLog.Init(Logger, ModName, debugOn);
            RuleLog.Sink = ModLog.Verbose;
            RuleLog.DebugOn = debugOn;
            ModLog.Info(ModName + " " + ModVersion + " loaded (dll built " +
                        File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm:ss") + ")");

            ModSettings.Bind(Config);
            _cfgWatcher = new ConfigReloader(Config);

            // Built-in chest prefab set.
            PrefabSets.Rebuild();
            SnapLocalization.Register();

            _installer = new ModInstaller(Config);
            bool installerReady = _installer.Install();
            // Only queues a refresh rather than running it here. The costly rebuild in Update then
            // happens once, however many entries change together.
            Config.SettingChanged += (s, e) => _refreshQueued = true;
            ModLog.Verbose("Plugin: ModInstaller " + (installerReady ? "installed" : "reported a problem"));

            _harmony = new Harmony(ModGuid);
            bool patched = PatchInstaller.Apply(_harmony, Assembly.GetExecutingAssembly());
            ModLog.Info(ModName + " ready" + (patched ? "" : " (patching failed, see the log)"));
        }

        // Console commands are registered only when KydlTools is loaded.
        private void Start()
        {
            // Without KydlTools no console commands are registered. The settings can still be
            // changed through the config file or the configuration UI.
            if (Chainloader.PluginInfos.ContainsKey(KydlToolsGuid))
            {
                CommandManager.Instance.AddConsoleCommand(new ListContainersCommand());
                CommandManager.Instance.AddConsoleCommand(new AddPrefabCommand());
                CommandManager.Instance.AddConsoleCommand(new RemovePrefabCommand());
                CommandManager.Instance.AddConsoleCommand(new ShiftCommand());
                CommandManager.Instance.AddConsoleCommand(new GrowCommand());
                CommandManager.Instance.AddConsoleCommand(new PointCommand());
                CommandManager.Instance.AddConsoleCommand(new ResetCommand());
                CommandManager.Instance.AddConsoleCommand(new InfoCommand());
                CommandManager.Instance.AddConsoleCommand(new ShowCommand());
                ModLog.Verbose("Plugin: KydlTools is loaded - console commands registered");
            }
            else
            {
                ModLog.Verbose("Plugin: KydlTools is not loaded - no console commands");
            }
        }

        /// <summary>Picks up external .cfg edits and refreshes the installer, the prefab set and the snap points when a setting changed or a refresh was requested.</summary>
        private void Update()
        {
            if (_cfgWatcher != null) _cfgWatcher.Tick();

            // Called before the early return, so a refresh request from ChestRegistry triggers a
            // rebuild even when no setting changed.
            bool immediateRefresh = ChestRegistry.TakeRefreshRequest();
            if (!_refreshQueued && !immediateRefresh) return;
            // Cleared before the refresh work. A setting changed during the refresh queues another
            // pass on the next frame instead of being lost.
            _refreshQueued = false;

            if (_installer != null) _installer.Refresh();
            PrefabSets.Rebuild();
            // Runs last, after the installer refresh and the prefab set rebuild.
            ChestSnapPoints.RefreshAll();
        }

        private void OnDestroy()
        {
            if (_cfgWatcher != null) { _cfgWatcher.Dispose(); _cfgWatcher = null; }
            if (_installer != null) { _installer.Uninstall(); _installer = null; }
            // Removes only the patches made under this mod's Harmony id.
            if (_harmony != null) _harmony.UnpatchSelf();
            ModLog.Verbose("Plugin: destroyed (patches removed)");
        }
    }
}
