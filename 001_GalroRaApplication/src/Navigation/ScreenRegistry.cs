/*
 * Enumerates the screen kinds, access states, implementation stages and eight screen ids, plus a
 * contract that reports whether a screen is implemented.
 */
namespace GalroRa.Application.Navigation;

public enum ScreenArtifact { Page, Panel, Dialog, Popup, Splash, Toast, Service, ExternalWeb }
public enum ScreenAccessState { Available, Locked, Hidden }
public enum ScreenImplementation { Planned, DemoOnly, VerifiedReady }
public enum ScreenId
{
    Auth,
    CashDesk,
    Checkout,
    Dashboard,
    Orders,
    Customers,
    Reports,
    Settings
}

public interface IScreenAvailability
{
    bool IsImplemented(ScreenId screen);
}
