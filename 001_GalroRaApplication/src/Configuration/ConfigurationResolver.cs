/*
 * Resolves a key by its owner. Theme, language, printer and scanner keys come only from local
 * preferences, and every other key comes only from a verified policy that has a version. When the
 * owning source lacks the key, the result is a null value marked Unavailable, with no fallback to
 * the other source.
 */
namespace GalroRa.Application.Configuration;

public sealed class ConfigurationResolver : IConfigurationResolver
{
    /// <summary>
    /// Only these five keys are local, and any other value maps to ControlManager.
    /// </summary>
    public static ConfigurationOwner OwnerOf(ConfigurationKey key) => key switch
    {
        ConfigurationKey.Theme or ConfigurationKey.Language or
        ConfigurationKey.PrinterProfile or ConfigurationKey.ScannerPrefix or
        ConfigurationKey.ScannerTerminator => ConfigurationOwner.LocalPreference,
        _ => ConfigurationOwner.ControlManager
    };

    public ConfigurationValue Resolve(
        ConfigurationKey key,
        IReadOnlyDictionary<ConfigurationKey, string> localPreferences,
        VerifiedConfigurationValues? verifiedPolicy)
    {
        ArgumentNullException.ThrowIfNull(localPreferences);

        if (OwnerOf(key) == ConfigurationOwner.LocalPreference)
        {
            return localPreferences.TryGetValue(key, out var localValue)
                ? new ConfigurationValue(localValue, ConfigurationSource.LocalPreference)
                : new ConfigurationValue(null, ConfigurationSource.Unavailable);
        }

        // A protected key is never read from local preferences, so a local Currency entry is
        // ignored when the policy is missing or has no version.
        if (verifiedPolicy is not null &&
            !string.IsNullOrEmpty(verifiedPolicy.PolicyVersion) &&
            verifiedPolicy.Values.TryGetValue(key, out var protectedValue))
        {
            return new ConfigurationValue(protectedValue, ConfigurationSource.VerifiedPolicy, verifiedPolicy.PolicyVersion);
        }

        return new ConfigurationValue(null, ConfigurationSource.Unavailable);
    }
}
