/*
 * Reports the stacking feature to the feature host. IsEnabled reads the live ModSettings switch on
 * every call, and Start and Stop only flip the static Running flag.
 */
using ChestSnapping.Configuration;
using ChestSnapping.Core;
using KydlCore.Common;
using KydlCore.Core;

namespace ChestSnapping.Features.Stacking.Infrastructure;

// The feature holds no work of its own: the work is the prefix on UpdatePlacementGhost
// and a transpiler on WearNTear.UpdateSupport, both inert unless
// ModSettings.StackingOn. Start exists so the mod reports the feature.
internal sealed class StackingFeature : IFeature
{

    /// <summary>
    /// The Id comes from the constant, so code outside an instance can match the feature by
    /// FeatureId.
    /// </summary>
    public string Id => FeatureId;

    /// <summary>The <see cref="IFeature.Id"/> value</summary>
    internal const string FeatureId = "stacking";
    
    /// <summary>Whether the feature is running right now</summary>
    internal static bool Running { get; private set; }
    
    public bool IsEnabled()
    {
        
        if(RuleLog.IsOn())
        {
            ModLog.Verbose($"StackingFeature.IsEnabled(): stacking on {ModSettings.StackingOn}");
        }
        
        var result = ModSettings.StackingOn;
        
        if(RuleLog.IsOn())
        {
            ModLog.Verbose($"StackingFeature.IsEnabled: returns {result}");
        }
        return result;
    }
    
    /// <summary>
    /// Start always returns true, because Running has just been set. IsEnabled is called here only
    /// for the log line.
    /// </summary>
    public bool Start()
    {
        Running = true;
        ModLog.Verbose($"StackingFeature: started (running {Running}, gate {IsEnabled()})");
        return Running;
    }

    public bool Stop()
    {
        Running = false;
        ModLog.Verbose($"StackingFeature: stopped (running {Running}, gate {IsEnabled()})");
        // Stop always returns true, because Running has just been cleared.
        return !Running;

    }



    
}
