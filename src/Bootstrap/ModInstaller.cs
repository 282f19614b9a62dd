/*
 * Installs the mod's features and its hub page. Install starts each IFeature whose IsEnabled is
 * true, binds the per-prefab adjustments to the config and registers the hub page; Refresh starts
 * or stops each feature as its IsEnabled now says; Uninstall stops them all and removes the hub
 * page. Current is the installed instance, null once uninstalled.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ChestSnapping.Features.Adjustments.Infrastructure;
using ChestSnapping.Features.Snapping.Infrastructure;
using ChestSnapping.Features.Stacking.Infrastructure;
using ChestSnapping.Presentation.Hub.Registration;
using KydlCore.Common;
using KydlCore.Core;

namespace ChestSnapping.Bootstrap
{
    internal sealed class ModInstaller
    {
        internal static ModInstaller Current { get; private set; }

        private readonly ConfigFile _config;

        internal FeatureSet Features { get; } = new FeatureSet(
            new SnappingFeature(), new StackingFeature(), new AdjustmentsFeature());

        internal ModInstaller(ConfigFile config)
        {
            _config = config;
        }

        /// <summary>True when every enabled feature started and the hub page registered.</summary>
        internal bool Install()
        {
            Current = this;
            SnapAdjustments.Initialize(_config);
            bool started = Features.Apply();
            bool page = HubTabs.RegisterModPage(_config);
            ModLog.Verbose("ModInstaller: installed (features " + (started ? "ok" : "FAILED") + ", hub page " + (page ? "ok" : "FAILED") + ")");
            return started && page;
        }

        internal void Refresh() => Features.Apply();

        internal void Uninstall()
        {
            Features.StopAll();
            HubTabs.UnregisterModPage();
            if (Current == this) Current = null;
            ModLog.Verbose("ModInstaller: uninstalled");
        }
    }

    /// <summary>The mod's features and which of them run.</summary>
    internal sealed class FeatureSet
    {
        private readonly List<IFeature> _features;
        private readonly HashSet<string> _running = new HashSet<string>();

        internal FeatureSet(params IFeature[] features)
        {
            _features = new List<IFeature>(features);
        }

        internal bool IsRunning(string id) => _running.Contains(id);

        /// <summary>Starts each enabled feature that is not running and stops each running one
        /// that is no longer enabled; false when one of them failed.</summary>
        internal bool Apply()
        {
            bool ok = true;
            foreach (var feature in _features)
            {
                bool enabled = feature.IsEnabled();
                if (enabled == IsRunning(feature.Id)) continue;
                bool done = enabled ? feature.Start() : feature.Stop();
                if (done && enabled) _running.Add(feature.Id);
                else if (done) _running.Remove(feature.Id);
                ok &= done;
            }
            return ok;
        }

        internal void StopAll()
        {
            foreach (var feature in _features)
            {
                if (IsRunning(feature.Id) && feature.Stop()) _running.Remove(feature.Id);
            }
        }
    }
}
