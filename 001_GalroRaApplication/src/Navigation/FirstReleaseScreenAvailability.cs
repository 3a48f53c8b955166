namespace GalroRa.Application.Navigation;

public sealed class FirstReleaseScreenAvailability : IScreenAvailability
{
    /// <summary>
    /// Only Login, Register and CashWorkspace count as implemented.
    /// </summary>
    public bool IsImplemented(ScreenId screen) =>
        screen is ScreenId.Login or ScreenId.Register or ScreenId.CashWorkspace;
}
