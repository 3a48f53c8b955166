/*
 * Facts the access resolver checks; a null set or dictionary matches nothing, so screens that
 * depend on it stay hidden.
 */
using GalroRa.Application.Security;

namespace GalroRa.Application.Navigation;

public sealed record ScreenAccessEvidence(
    bool DemoWorkspace,
    TrustContext? Trust = null,
    IReadOnlySet<string>? DeviceCapabilities = null,
    IReadOnlySet<string>? EnabledIndustryModules = null,
    IReadOnlyDictionary<string, string>? VerifiedUpgradeReasons = null);
