/*
 * Immutable records describe one page of inbound messages for a tenant, store and terminal, with
 * its snapshot bounds and checkpoint. The verifier and applier below refuse all work.
 */
using System.Text.Json;

namespace GalroRa.Infrastructure.Persistence;

public sealed record InboundMessage(Guid MessageId, Guid? OperationId, long ServerSequence, string MessageType, int SchemaVersion, string PayloadJson, bool IsTombstone);
public sealed record InboundPage(Guid TenantId, Guid StoreId, Guid TerminalId, string SnapshotId, string PageKind, bool IsFirstSnapshotPage, bool IsLastSnapshotPage, string Checkpoint, IReadOnlyList<InboundMessage> Messages);
/// <summary>
/// VerifyAsync is not async, so the exception is thrown at the call itself rather than stored in a
/// returned task.
/// </summary>
public sealed class UnavailableInboundPageVerifier : IInboundPageVerifier
{
    public Task VerifyAsync(InboundPage page, CancellationToken cancellationToken) => throw new InvalidOperationException("An approved inbound backend contract is unavailable.");
}
public sealed class UnavailableInboundMessageApplier : IInboundMessageApplier
{
    public Task ApplyAsync(AppDbContext db, InboundMessage message, CancellationToken cancellationToken) => throw new InvalidOperationException("An approved inbound projection is unavailable.");
}
