/*
 * Temporarily lets a chest being placed rest on the chest it is aimed at, during one run of
 * Player.UpdatePlacementGhost. The prefix casts one camera ray through TryAim and TryRay, and
 * Decide checks the ghost and the hit piece through StackingRules. When they qualify, it sets the
 * hit chest's WearNTear.m_supports to true and clears the ghost's m_notOnTiltingSurface. It
 * records both in a State object that Harmony hands to the finalizer. The finalizer runs after the
 * original method even if it throws, and it restores both values.
 */
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using ChestSnapping.Features.Snapping.Infrastructure;
using ChestSnapping.Features.Stacking.Domain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace ChestSnapping.Integrations.Harmony;

[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class StackingPatch
{
    // Length of the camera ray used to find the aimed-at piece
    const float RayLength = 50f;
    
    // What the prefix changed, so the finalizer can put it back
    internal sealed class State
    {
        internal Piece Ghost;
        /// <summary>
        /// The ghost's own value before the prefix cleared it; it is written back unchanged.
        /// </summary>
        internal bool GhostNotOnTilting;
        /// <summary>
        /// The hit chest's WearNTear. Decide only picks one whose m_supports was false, so setting
        /// it back to false in the finalizer restores the true original.
        /// </summary>
        internal WearNTear Wear;
    }
    
    /// <summary>
    /// The triple-underscore parameters are Player's private fields, injected by Harmony. A null
    /// state tells the finalizer that nothing was changed.
    /// </summary>
    internal static void Prefix(GameObject ___m_placementGhost, int ___m_placeRayMask, int ___m_placeWaterRayMask, out State __state)
    {
        // Every path that does not override leaves this null.
        __state = null;
        if(TryAim(___m_placementGhost, ___m_placeRayMask, ___m_placeWaterRayMask, out var ghostPiece, out var hitPiece))
        {
            // A non-null result means a chest ghost aimed at a chest that is not yet a support.
            // Both flags must be recorded before they are changed.
            if (Decide(___m_placementGhost, hitPiece) is { } wear)
            {
                __state = new State
                {
                    Wear = wear,
                    Ghost = ghostPiece,
                    GhostNotOnTilting = ghostPiece.m_notOnTiltingSurface
                };
                // the hit chest counts as a support and side faces are allowed, for this placement test only
                wear.m_supports = true;
                // Only the ghost piece is touched, so the change cannot reach other placed pieces.
                ghostPiece.m_notOnTiltingSurface = false;

                ModLog.Verbose($"StackingPatch: {ChestIdentity.GetPrefabName(___m_placementGhost)} aimed at chest {ChestIdentity.GetPrefabName(wear.gameObject)} - counted as a support, side faces allowed, for this placement test");

            }
        }

        if (__state == null)
        {
            // This whole branch only logs; the early return has nothing left to skip.
            if (RuleLog.IsOn())
            {
                ModLog.Every(flow: RuleLog.StatusSeconds, key: "StackingPatch.Prefix:50",
                    message: $"StackingPatch.Prefix: returns - inputs " +
                        $"(___m_placementGhost={___m_placementGhost}, " +
                        $"___m_placeRayMask={___m_placeRayMask}, ___m_placeWaterRayMask={___m_placeWaterRayMask})");
            }

            return;
        }
    }
    
    static bool TryAim(GameObject ghost, int rayMask, int waterRayMask, out Piece ghostPiece, out Piece hitPiece)
    {
        ghostPiece = null;
        hitPiece = null;
        // The camera is checked here because TryRay reads GameCamera.instance without a null
        // check.
        var ready = ModSettings.StackingOn && ghost != null && GameCamera.instance != null;        
        {
            var isChest = false;
            if (ready && ChestIdentity.IsChest(ghost))
            {
                ghostPiece = ghost.GetComponent<Piece>();
                // A chest ghost without a Piece component short-circuits, so no ray is cast. A
                // true result can still come with a null hitPiece, which Decide rejects.
                isChest = ghostPiece != null && TryRay(ghostPiece, rayMask, waterRayMask, out hitPiece);
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every(flow: RuleLog.StatusSeconds, key: "StackingPatch.TryAim",
                    message: $"StackingPatch.TryAim: returns {isChest} (ghost={ghost}, " +
                        $"ready={ready}, hitPiece={hitPiece})");
            }
            return isChest;
        }
    }
    
    /// One camera ray, limited to the ghost's own mask: true only for a hit on a
    /// collider without a rigidbody, whose piece (if any) is handed back
    static bool TryRay(Piece ghostPiece, int rayMask, int waterRayMask, out Piece hitPiece)
    {
        // vanilla's mask choice
        var mask = ghostPiece.m_waterPiece || ghostPiece.m_noInWater ? waterRayMask : rayMask;

        var aim = GameCamera.instance.transform;
        hitPiece = null;

        // The ray starts at the camera, not at the ghost, and reaches at most RayLength metres.
        bool hit = Physics.Raycast(aim.position, aim.forward, out var hitInfo, RayLength, mask);
        // A collider with an attached rigidbody is treated like no hit, so vanilla placement
        // decides alone.
        var result = hit && hitInfo.collider != null && hitInfo.collider.attachedRigidbody == null;


        if (result)
        {   
            // This searches the collider's own object and its ancestors. A collider with no Piece
            // above it yields null.
            hitPiece = hitInfo.collider.GetComponentInParent<Piece>();
            ModLog.Verbose($"StackingPatch: ray hit {hitInfo.collider.name}, piece {(hitPiece == null ? "none" : hitPiece.name)}");

            return result;
        }
        else
        {

            var detail = "camera ray hit nothing (mask " + mask + ")";
            // This only picks a more precise log message; result is already false.
            if (hit)
            {
                detail = "ray hit " + (hitInfo.collider == null ? "no collider" : hitInfo.collider.name + " (has a rigidbody)");
            }

            ModLog.Verbose($"StackingPatch: {detail} - vanilla decides");

            return result;
        }
    }
    
    /// <summary>
    /// Harmony runs this after UpdatePlacementGhost whether or not it threw, so an override never
    /// outlives one placement test.
    /// </summary>
    internal static void Finalizer(State __state)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"StackingPatch.Finalizer(__state={__state})");
        }
        if (__state == null)
        {
            if(RuleLog.IsOn())
            {
                ModLog.Verbose($"StackingPatch.Finalizer: returns - inputs (__state={__state})");
            }
            return;
            
        }
        
        // restore what the prefix changed
        __state.Wear.m_supports = false;
        // Unity's overloaded null test also catches a ghost destroyed during the original method,
        // which would otherwise throw on the write.
        if (__state.Ghost != null)
        {
            __state.Ghost.m_notOnTiltingSurface = __state.GhostNotOnTilting;
        }
    }
    
    // The decision: the hit piece's WearNTear when a chest ghost is aimed at a chest
    // that is not yet a support, otherwise null
    internal static WearNTear Decide(GameObject ghost,  Piece hitPiece)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "State.Decide",
                message: $"State.Decide(ghost={ghost}, hitPiece={hitPiece})");
        }

        // These inputs are re-checked because Decide is internal and can be called without TryAim.
        // The WearNTear lookup is skipped when they fail.
        var ready = ModSettings.StackingOn && ghost != null && hitPiece != null;
        var wear = ready ? hitPiece.GetComponent<WearNTear>() : null;
        // Example: a chest ghost on a chest whose m_supports is false returns its WearNTear. The
        // same chest with m_supports already true returns null, and so does a non-chest hit piece.
        var decision = wear != null && StackingRules.NeedsSupportOverride(
            ChestIdentity.IsChest(ghost), ChestIdentity.IsChest(hitPiece.gameObject),
            wear.m_supports) ? wear : null;

        if (RuleLog.IsOn())
        {
            ModLog.Every(flow: RuleLog.StatusSeconds, key: "State.Decide:175",
                message: $"State.Decide: returns {decision} (inputsKnown={ready}, wear={wear})");
        }

        return decision;
    }

}
