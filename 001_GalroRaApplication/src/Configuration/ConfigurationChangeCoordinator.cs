/*
 * Sorts configuration changes into three handling modes and, while a checkout is active, holds
 * back the ones that cannot take effect mid-sale. RecordChange checks that the change came from
 * the source its owner requires, classifies it, and stores it by key with its version in one of
 * two pending maps. A later version of the same key overwrites the earlier one. Revalidation
 * entries block sale finalization until MarkSaleRevalidated clears each one with the matching
 * version. Deferred entries wait until TakeAfterCheckout drains them once the checkout ends.
 */
namespace GalroRa.Application.Configuration;

public sealed class ConfigurationChangeCoordinator
{
    private readonly Dictionary<ConfigurationKey, string> _deferred = [];
    private readonly Dictionary<ConfigurationKey, string> _saleRevalidation = [];

    public IReadOnlyDictionary<ConfigurationKey, string> PendingDeferred => _deferred;

    public IReadOnlyDictionary<ConfigurationKey, string> PendingSaleRevalidation =>
        _saleRevalidation;

    /// <summary>
    /// True only when every revalidation entry has been cleared; pending deferred entries do not
    /// block a sale.
    /// </summary>
    public bool CanFinalizeSale => _saleRevalidation.Count == 0;

    public ConfigurationChangeDisposition Classify(ConfigurationKey key) => key switch
    {
        ConfigurationKey.PrinterProfile or
        ConfigurationKey.ScalePolicy or
        ConfigurationKey.ReceiptTemplate or
        ConfigurationKey.Language =>
            ConfigurationChangeDisposition.DeferUntilCheckoutEnds,
        ConfigurationKey.TaxPolicy or
        ConfigurationKey.FinalizeRoundingBehavior or
        ConfigurationKey.PayMethodAvailability =>
            ConfigurationChangeDisposition.RevalidateSaleBeforePayment,
        _ => ConfigurationChangeDisposition.ApplyImmediately
    };

    public ConfigurationChangeDisposition RecordChange(
        ConfigurationKey key,
        string sourceVersion,
        ConfigurationSource source,
        bool checkoutActive)
    {
        if (string.IsNullOrWhiteSpace(sourceVersion))
        {
            throw new ArgumentException("A change requires a source version.", nameof(sourceVersion));
        }

        // ControlManager keys must come from a verified policy; local keys from local
        // preferences.
        var requiredSource = ConfigurationResolver.OwnerOf(key) switch
        {
            ConfigurationOwner.ControlManager => ConfigurationSource.VerifiedPolicy,
            _ => ConfigurationSource.LocalPreference
        };
        if (source != requiredSource)
        {
            throw new InvalidOperationException($"{key} requires {requiredSource}, not {source}.");
        }

        var disposition = Classify(key);
        // Outside a checkout nothing is stored, and only the disposition is returned.
        if (checkoutActive && disposition == ConfigurationChangeDisposition.DeferUntilCheckoutEnds)
        {
            _deferred[key] = sourceVersion;
        }
        if (checkoutActive && disposition == ConfigurationChangeDisposition.RevalidateSaleBeforePayment)
        {
            _saleRevalidation[key] = sourceVersion;
        }

        return disposition;
    }

    public void MarkSaleRevalidated(ConfigurationKey key, string sourceVersion)
    {
        // Rejects a stale confirmation: if TaxPolicy was recorded as v1 and then re-recorded as
        // v2, confirming v1 throws and the entry stays pending.
        if (!_saleRevalidation.TryGetValue(key, out var pending) || pending != sourceVersion)
        {
            throw new InvalidOperationException("The sale must be revalidated against the latest version.");
        }

        _saleRevalidation.Remove(key);
    }

    public IReadOnlyDictionary<ConfigurationKey, string> TakeAfterCheckout()
    {
        // The copy is taken before the Clear, so the returned map keeps the drained entries.
        var taken = new Dictionary<ConfigurationKey, string>(_deferred);
        _deferred.Clear();
        return taken;
    }
}
