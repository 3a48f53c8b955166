/*
 * Declares the cash drawer contracts: an authorization check, the device call that reports a
 * DrawerOutcome, and a journal that records a command's begin and finish and bulk-marks
 * interrupted commands, returning a count.
 */
namespace GalroRa.Application.Hardware;

public enum DrawerOutcome { Opened, NotSent, OutcomeUnknown, Issued, ProtocolError }

public interface IDrawerAuthorization
{
    Task<bool> AuthorizeAsync(DrawerCommand command, CancellationToken cancellationToken);
}

public interface ICashDrawer
{
    Task<DrawerOutcome> OpenAsync(DrawerCommand command, CancellationToken cancellationToken);
}

public interface IDrawerCommandJournal
{
    Task BeginAsync(DrawerCommand command, CancellationToken cancellationToken);
    Task FinishAsync(Guid commandId, DrawerOutcome outcome, CancellationToken cancellationToken);
    Task<int> MarkInterruptedUnknownAsync(CancellationToken cancellationToken);
}
