using System;
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping
{
    /// <summary>
    /// Public API so other mods can get snap points on their own container pieces as well.
    /// Register a prefab name (without "(Clone)") and every instance of it will snap and
    /// stack like a chest from then on.
    /// </summary>
    public static class ChestSnappingApi
    {
        /// <summary>Bump if the shape of this API ever changes incompatibly.</summary>
        public const int ApiVersion = 1;

        /// <summary>
        /// Guards Registered, since other mods may call the API from any thread.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly HashSet<string> Registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set and cleared under the lock; volatile so a read outside it sees the latest value.
        /// </summary>
        private static volatile bool _refreshPending;

        /// <summary>
        /// Register a prefab name as a container that should snap and stack like a chest.
        /// Pass the prefab name as it appears in the world, without the "(Clone)" suffix,
        /// e.g. ChestSnappingApi.RegisterChest("piece_mychest").
        ///
        /// Registering a name that is already registered is a harmless no-op.
        /// Returns true when the name is now registered.
        /// </summary>
        public static bool RegisterChest(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
            {
                return false;
            }

            // Names are trimmed and compared ignoring case, so " Piece_MyChest " and
            // "piece_mychest" are the same entry.
            string name = prefabName.Trim();
            bool registered;
            lock (Gate)
            {
                if (Registered.Add(name))
                {
                    // Only an actual change requests a refresh. Registering a duplicate does not.
                    _refreshPending = true;
                }
                registered = Registered.Contains(name);
            }

            ModLog.Verbose("ChestSnappingApi: RegisterChest " + name + " -> " + registered);
            return registered;
        }

        /// <summary>Remove a name registered with RegisterChest. Returns true when it is gone.</summary>
        public static bool UnregisterChest(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
            {
                // An empty name was never registered, so it counts as gone.
                return true;
            }

            string name = prefabName.Trim();
            bool gone;
            lock (Gate)
            {
                if (Registered.Remove(name))
                {
                    _refreshPending = true;
                }
                gone = !Registered.Contains(name);
            }

            ModLog.Verbose("ChestSnappingApi: UnregisterChest " + name + " -> " + gone);
            return gone;
        }

        /// <summary>Is this GameObject snap/stack-enabled right now?</summary>
        public static bool IsChest(GameObject chest)
        {
            return chest != null && ChestSnapPoints.IsChest(chest);
        }

        /// <summary>Is stacking currently allowed?</summary>
        public static bool IsStackingOn()
        {
            return ModSettings.StackingOn;
        }

        internal static bool Contains(string prefabName)
        {
            lock (Gate)
            {
                return Registered.Contains(prefabName);
            }
        }

        internal static bool TakeRefreshRequest()
        {
            // Reports whether any change happened since the previous call, then clears the flag.
            lock (Gate)
            {
                bool pending = _refreshPending;
                _refreshPending = false;
                return pending;
            }
        }
    }
}
