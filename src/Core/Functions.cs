/*
 * Provides a two-flag switch: IsOn is true only when enableAll and own are both true, and it logs
 * its inputs and result while logging is on.
 */
namespace ChestSnapping.Core {
    internal static class Functions {
        internal static bool IsOn(bool enableAll,bool own) {
            if (RuleLog.IsOn()) {
                RuleLog.Verbose($"Functions.IsOn(enableAll={enableAll}, own={own})");
            }

            var result              = enableAll && own;
            if (RuleLog.IsOn()) {
                RuleLog.Verbose($"Functions.IsOn: returns {result}");
            }
            return result;
        }
    }
}
