/*
 * Declares the configuration keys, which side owns a key, where a resolved value came from and how
 * a change is applied during checkout. It also declares the resolver contract, which takes local
 * preferences and an optional verified policy bundle.
 */
namespace GalroRa.Application.Configuration;

public enum ConfigurationKey
{
    Theme,
    Language,
    PrinterProfile,
    ScannerPrefix,
    ScannerTerminator,
    Subscription,
    EmployeePermissions,
    OfflineGrace,
    TaxPolicy,
    Currency,
    PricingPolicy,
    NegativeStockPolicy,
    ScalePolicy,
    ReceiptTemplate,
    FinalizeRoundingBehavior,
    PayMethodAvailability
}

public enum ConfigurationOwner { LocalPreference, ControlManager }

public enum ConfigurationSource { LocalPreference, VerifiedPolicy, Unavailable }

public enum ConfigurationChangeDisposition
{ ApplyImmediately, DeferUntilCheckoutEnds, RevalidateSaleBeforePayment }

/// <summary>
/// The resolver ignores the whole bundle when PolicyVersion is null or empty.
/// </summary>
public sealed record VerifiedConfigurationValues(
    string PolicyVersion,
    IReadOnlyDictionary<ConfigurationKey, string> Values);

public interface IConfigurationResolver
{
    ConfigurationValue Resolve(
        ConfigurationKey key,
        IReadOnlyDictionary<ConfigurationKey, string> localPreferences,
        VerifiedConfigurationValues? verifiedPolicy);
}
