using BepInEx.Configuration;

namespace ChestSnapping.Configuration
{
    /// <summary>
    /// Tells the in-game configuration UI how to present a setting. The configuration manager reads it
    /// by type name and field.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Null leaves the order unset, so the setting gets the configuration manager's default
        /// position.
        /// </summary>
        public int? Order;
    }

    /// <summary>
    /// In-game configuration UI order: settings with Order = <see cref="FirstOrder"/> go first, then the
    /// group's other settings, then Order = <see cref="LastOrder"/> ones.
    /// </summary>
    internal static class ConfigOrder
    {
        /// <summary>Order used by the first setting in a group (higher = earlier).</summary>
        public const int FirstOrder = 1000;
        /// <summary>Order used by the last setting in a group (lower = later).</summary>
        public const int LastOrder = -1000;
        /// <summary>
        /// These carry no acceptable-value range, so a setting that needs one (SnapRange) builds
        /// its own ConfigDescription.
        /// </summary>
        public static ConfigDescription First(string description) => new ConfigDescription(
            description, null, new ConfigurationManagerAttributes { Order = FirstOrder });
        public static ConfigDescription Last(string description) => new ConfigDescription(
            description, null, new ConfigurationManagerAttributes { Order = LastOrder });
    }
}
