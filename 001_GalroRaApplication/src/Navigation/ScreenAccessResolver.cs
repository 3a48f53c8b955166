/*
 * Decides whether a catalog screen is available, locked or hidden by running ordered checks
 * against the supplied evidence and stopping at the first that applies. Only screens that pass
 * every earlier gate reach the trust evaluator. A feature-disabled denial becomes Locked when the
 * evidence holds a non-blank verified upgrade reason for that screen id.
 */
using GalroRa.Application.Security;

namespace GalroRa.Application.Navigation;

public sealed class ScreenAccessResolver
{
    private readonly TrustEvaluator _trustEvaluator;

    public ScreenAccessResolver(TrustEvaluator trustEvaluator)
    {
        _trustEvaluator = trustEvaluator;
    }

    public ScreenAccessDecision Resolve(ScreenDefinition screen, ScreenAccessEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(evidence);

        // C-02 returns Available before any other check, so it opens even when planned, external
        // or without trust.
        if (screen.Id == "C-02")
        {
            return new(ScreenAccessState.Available, "AUTH_ENTRY");
        }
        if (screen.Implementation == ScreenImplementation.Planned)
        {
            return new(ScreenAccessState.Hidden, "NOT_IMPLEMENTED");
        }
        if (screen.Artifact == ScreenArtifact.ExternalWeb)
        {
            return new(ScreenAccessState.Hidden, "EXTERNAL_ROUTE_UNAVAILABLE");
        }
        // Industry-tier screens need their own id in the enabled module set; a null set hides
        // them.
        if (screen.Tier == "IND" && evidence.EnabledIndustryModules?.Contains(screen.Id) != true)
        {
            return new(ScreenAccessState.Hidden, "INDUSTRY_NOT_VERIFIED");
        }
        if (screen.RequiredDeviceCapability is not null &&
            evidence.DeviceCapabilities?.Contains(screen.RequiredDeviceCapability) != true)
        {
            return new(ScreenAccessState.Hidden, "DEVICE_UNAVAILABLE");
        }
        if (screen.Implementation == ScreenImplementation.DemoOnly)
        {
            return evidence.DemoWorkspace
                ? new(ScreenAccessState.Available, "DEMO_ONLY")
                : new(ScreenAccessState.Hidden, "PRODUCTION_IMPLEMENTATION_UNAVAILABLE");
        }
        // Past this point both a grant and a trust context are required; missing either hides the
        // screen rather than calling the evaluator.
        if (screen.RequiredGrant is null || evidence.Trust is null)
        {
            return new(ScreenAccessState.Hidden, "TRUST_OR_GRANT_UNVERIFIED");
        }

        var decision = _trustEvaluator.Evaluate(
            evidence.Trust,
            screen.RequiredGrant,
            screen.RequiredCapability);
        if (decision.Allowed)
        {
            return new(ScreenAccessState.Available, "VERIFIED");
        }
        if (decision.ReasonCode == "FEATURE_DISABLED" &&
            evidence.VerifiedUpgradeReasons?.TryGetValue(screen.Id, out var verifiedReason) == true &&
            !string.IsNullOrWhiteSpace(verifiedReason))
        {
            return new(ScreenAccessState.Locked, "VERIFIED_UPGRADE_REQUIRED", verifiedReason);
        }

        // Any other denial passes the evaluator's reason code through unchanged.
        return new(ScreenAccessState.Hidden, decision.ReasonCode);
    }

    /// <summary>
    /// Maps a route to its canonical catalog id first, then applies the same checks.
    /// </summary>
    public ScreenAccessDecision Resolve(ScreenId route, ScreenAccessEvidence evidence) =>
        Resolve(ScreenCatalog.Get(ScreenCatalog.CanonicalId(route)), evidence);
}
