/*
 * Records the lifecycle of cash drawer commands in the encrypted database. BeginAsync stores a
 * command as Issued. FinishAsync moves it to a final outcome once. MarkInterruptedUnknownAsync
 * turns every command still Issued into OutcomeUnknown. Each call opens its own context and a
 * serializable transaction, so the checks and the write they guard commit together. Outcomes are
 * stored as enum names, and a row can only leave the Issued state.
 */
using Microsoft.EntityFrameworkCore;
using System.Data;
using GalroRa.Application.Hardware;

namespace GalroRa.Infrastructure.Persistence;

public sealed class SqliteDrawerCommandJournal : IDrawerCommandJournal
{
    private readonly EncryptedDbContextFactory factory;
    public SqliteDrawerCommandJournal(EncryptedDbContextFactory factory) => this.factory = factory;

    public async Task BeginAsync(DrawerCommand command, CancellationToken cancellationToken)
    {
        await using var db = factory.CreateDbContext();
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        // Manual commands skip the sale check. All others need an existing Sales row with that id,
        // and the record below keeps a null SaleId for manual ones.
        if (!command.Manual && !await db.Sales.AnyAsync(x => x.Id == command.SaleId, cancellationToken)) throw new InvalidOperationException("Drawer command requires a committed cash sale.");
        if (await db.DrawerCommands.AnyAsync(x => x.CommandId == command.CommandId, cancellationToken)) throw new InvalidOperationException("Drawer command identity has already been used.");
        db.DrawerCommands.Add(new DrawerCommandRecord { CommandId = command.CommandId, SaleId = command.Manual ? null : command.SaleId, EmployeeId = command.EmployeeId, Reason = command.Reason, Manual = command.Manual, ApprovalReference = command.ApprovalReference, Outcome = nameof(DrawerOutcome.Issued), IssuedAtUtc = DateTime.UtcNow });
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task FinishAsync(Guid commandId, DrawerOutcome outcome, CancellationToken cancellationToken)
    {
        await using var db = factory.CreateDbContext();
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        // SingleAsync throws when no row has this id, so finishing an unknown command fails
        // instead of silently doing nothing.
        var row = await db.DrawerCommands.SingleAsync(x => x.CommandId == commandId, cancellationToken);
        if (row.Outcome != nameof(DrawerOutcome.Issued)) throw new InvalidOperationException("Drawer command has already completed.");
        row.Outcome = outcome.ToString(); row.CompletedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task<int> MarkInterruptedUnknownAsync(CancellationToken cancellationToken)
    {
        await using var db = factory.CreateDbContext();
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        // The return value is how many Issued rows were changed, or zero when none were pending.
        var rows = await db.DrawerCommands.Where(x => x.Outcome == nameof(DrawerOutcome.Issued)).ToArrayAsync(cancellationToken);
        foreach (var row in rows) { row.Outcome = nameof(DrawerOutcome.OutcomeUnknown); row.CompletedAtUtc = DateTime.UtcNow; }
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return rows.Length;
    }
}
