/*
 * Forwards other modifications' chest registration, lookup and stacking queries to ChestRegistry
 * and returns its answers unchanged. While RuleLog reports detailed logging on, three of the four
 * calls log their argument before the forward and their result after it; IsStackingOn logs only
 * its result.
 */
using ChestSnapping.Core;
using ChestSnapping.Integrations;
using ChestSnapping.Integrations.Api;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;

namespace ChestSnapping
{
    public static class ChestSnappingApi
    {
        public static bool RegisterChest(string prefabName)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestSnappingApi.RegisterChest(prefabName={prefabName})");
            var result = ChestRegistry.RegisterChest(prefabName);
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestSnappingApi.RegisterChest: returns {result}");
            return result;
        }

        public static bool UnregisterChest(string prefabName)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestSnappingApi.UnregisterChest(prefabName={prefabName})");
            var result = ChestRegistry.UnregisterChest(prefabName);
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestSnappingApi.UnregisterChest: returns {result}");
            return result;
        }

        public static bool IsChest(GameObject chest)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestSnappingApi.IsChest(chest={chest})");
            var result = ChestRegistry.IsChest(chest);
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestSnappingApi.IsChest: returns {result}");
            return result;
        }

        /// <summary>
        /// Takes no argument, so only the answer is logged.
        /// </summary>
        public static bool IsStackingOn()
        {
            var result = ChestRegistry.IsStackingOn();
            if (RuleLog.IsOn()) ModLog.Verbose($"ChestSnappingApi.IsStackingOn: returns {result}");
            return result;
        }

        /// <summary>
        /// A static readonly field, so it takes ChestRegistry's value once, when this class is
        /// first initialized, and keeps it after that.
        /// </summary>
        public static readonly int ApiVersion = ChestRegistry.ApiVersion;
    }
}
