namespace GalroRa.Application.Navigation;

/// <summary>Canonical screen metadata.</summary>
public sealed record ScreenDefinition(
    string Id,
    string Name,
    ScreenArtifact Artifact,
    string Tier,
    string Industry,
    string PlannedSlice,
    ScreenImplementation Implementation,
    bool EssentialAccess = false,
    string? RequiredCapability = null,
    string? RequiredGrant = null,
    string? RequiredDeviceCapability = null);
