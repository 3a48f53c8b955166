namespace GalroRa.Application.Navigation;

public sealed class FirstReleaseScreenAvailability : IScreenAvailability
{
    /// <summary>
    /// Only Auth, CashDesk and Checkout count as implemented.
    /// </summary>
    public bool IsImplemented(ScreenId screen) =>
        screen is ScreenId.Auth or ScreenId.CashDesk or ScreenId.Checkout;
}
