/*
 * Opens a cash drawer only after checking the command's evidence and getting approval from an
 * authorization service. The attempt is journaled before and after the hardware call. The begin
 * entry is written before the drawer is touched, so a command that started but never finished
 * stays visible. DenyDrawerAuthorization refuses every request.
 */
namespace GalroRa.Application.Hardware;

public sealed record DrawerCommand(
    Guid CommandId,
    Guid SaleId,
    Guid EmployeeId,
    string Reason,
    bool Manual,
    string ApprovalReference);

public sealed class DenyDrawerAuthorization : IDrawerAuthorization
{
    public Task<bool> AuthorizeAsync(DrawerCommand command, CancellationToken cancellationToken)
        => Task.FromResult(false);
}

public sealed class DrawerUseCase(IDrawerAuthorization authorization, ICashDrawer drawer, IDrawerCommandJournal journal)
{
    private readonly IDrawerAuthorization authorization = authorization;
    private readonly ICashDrawer drawer = drawer;
    private readonly IDrawerCommandJournal journal = journal;
    public async Task<DrawerOutcome> OpenAsync(DrawerCommand command, CancellationToken cancellationToken = default)
    {
        // A manual opening must carry an approval reference, and a sale-driven opening must name
        // its sale. Reason must be non-blank and at most 512 characters.
        if (command.CommandId == Guid.Empty || command.EmployeeId == Guid.Empty
            || string.IsNullOrWhiteSpace(command.Reason) || command.Reason.Length > 512
            || (command.Manual && string.IsNullOrWhiteSpace(command.ApprovalReference))
            || (!command.Manual && command.SaleId == Guid.Empty))
            throw new ArgumentException("Drawer command requires sale/actor evidence and a reason.");
        if (!await authorization.AuthorizeAsync(command, cancellationToken))
            throw new UnauthorizedAccessException("Drawer opening is not authorized.");
        await journal.BeginAsync(command, cancellationToken);
        DrawerOutcome outcome;
        try { outcome = await drawer.OpenAsync(command, cancellationToken); }
        catch (Exception) { outcome = DrawerOutcome.OutcomeUnknown; }
        // Because CancellationToken.None is passed, the caller's token cannot cancel the finish
        // entry.
        await journal.FinishAsync(command.CommandId, outcome, CancellationToken.None);
        return outcome;
    }
}
