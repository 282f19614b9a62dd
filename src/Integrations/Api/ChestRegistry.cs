/*
 * Lets other mods add or remove prefab names that the mod treats as chests. The names live in a
 * case-insensitive set, and every read and write takes the Gate lock. A register or unregister
 * that really changes the set raises a volatile refresh flag. TakeRefreshRequest returns that flag
 * and clears it. IsChest and IsStackingOn forward to ChestIdentity and ModSettings, and Contains
 * is the internal lookup into the set.
 */
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Snapping.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Integrations.Api;

/// <summary>Public, reflection-friendly entry points for other mods. Names and
/// signatures must stay backward-compatible (add overloads, never repurpose).
/// </summary>
public static class ChestRegistry
{
    /// <summary>Bumped on breaking shape changes.</summary>
    public static readonly int ApiVersion = 1;

    /// <summary>
    /// Guards every access to Registered, since callers may run on other threads.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// OrdinalIgnoreCase makes "MyChest" and "mychest" one entry.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> Registered =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Set on a register/unregister that changed the set; cleared by
    /// <see cref="TakeRefreshRequest"/>.</summary>
    static volatile bool _refreshPending;







    /// <summary>Treat <paramref name="prefabName"/> as a chest. Idempotent; the name is
    /// trimmed and compared case-insensitively. Returns whether the prefab is registered
    /// afterwards: false for a blank name, which is never registered</summary>
    public static bool RegisterChest(string prefabName)
    {
        // Null, empty and whitespace-only names all return false here without touching the set.
        var result = !string.IsNullOrWhiteSpace(prefabName);
        if (!result)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"ChestRegistry.RegisterChest: returns {result} " +
                    $"(blank name) - inputs " +
                    $"(prefabName={prefabName})");
            }

            return result;

        }

        // Trimming makes " MyChest " and "MyChest" the same entry.
        var name = prefabName.Trim();
        lock (Gate)
        {
            // Add returns false for a name already present, so a repeat registration does not
            // raise the refresh flag.
            if (Registered.Add(name))
            {
                _refreshPending = true;
            }

            // This is read inside the lock, so it reflects the set right after the add.
            result = Registered.Contains(name);
        
        }

        ModLog.Verbose($"ChestRegistry: RegisterChest {name} -> {result}");
        return result;

    }

    /// <summary>Stops treating <paramref name="prefabName"/> as a registered chest.
    /// Returns whether the prefab is no longer registered: a blank name counts - it is
    /// never registered</summary>
    public static bool UnregisterChest(string prefabName)
    {
        // A blank name returns true at once, since it can never be in the set.
        var result = string.IsNullOrWhiteSpace(prefabName);
        if (result)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"ChestRegistry.UnregisterChest: returns {result} " +
                    $"(a blank name is never registered) - inputs (prefabName={prefabName})");
            }

            return result;

        }

        var name = prefabName.Trim();
        lock (Gate)
        {
            // Removing an absent name returns false and leaves the flag untouched.
            if (Registered.Remove(name))
            {
                _refreshPending = true;
            }

            result = !Registered.Contains(name);
        }

        ModLog.Verbose($"ChestRegistry: UnregisterChest {name} -> {result}");
        return result;
    }

    /// <summary>Whether <paramref name="chest"/> is a chest to the mod right now;
    /// false for null</summary>
    public static bool IsChest(GameObject chest)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestRegistry.IsChest",
                message: $"ChestRegistry.IsChest(chest={chest})");
        }

        // The explicit null check keeps null away from ChestIdentity.
        var result = chest != null && ChestIdentity.IsChest(chest);
        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestRegistry.IsChest:69",
                message: $"ChestRegistry.IsChest: returns {result}");
        }

        return result;

    }

    /// <summary>The mod-wide stacking switch, read live</summary>
    public static bool IsStackingOn()
    {
        var result = ModSettings.StackingOn;
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"ChestRegistry.IsStackingOn: returns {result}");
        }

        return result;
    }

    /// <summary>
    /// Unlike the public methods, this does not trim, so callers must pass the name as stored. Case
    /// still does not matter.
    /// </summary>
    internal static bool Contains(string prefabName)
    {


        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestRegistry.Contains",
                message: $"ChestRegistry.Contains(prefabName={prefabName})");
        }

        lock (Gate)
        {
            var result = Registered.Contains(prefabName);
            if (RuleLog.IsOn())
            {
                ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestRegistry.Contains:83",
                    message: $"ChestRegistry.Contains: returns {result}");
            }

            return result;
        }
    }

    /// <summary>Did a register/unregister change the set since the last call? Clears
    /// the flag</summary>
    internal static bool TakeRefreshRequest()
    {
        // The flag is read and then cleared under the lock, so a register in between is not lost.
        // Example: two registers followed by one call return true, and the next call returns false.
        bool pending;
        lock (Gate)
        {
            pending = _refreshPending;
            _refreshPending = false;
        }

        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "ChestRegistry.TakeRefreshRequest:92",
                message: $"ChestRegistry.TakeRefreshRequest: returns {pending}");
        }

        return pending;
    }
}
