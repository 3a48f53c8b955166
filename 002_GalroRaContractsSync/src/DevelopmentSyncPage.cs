/*
 * Immutable page of feed items for one terminal id, carrying first-page and has-more flags, a
 * checkpoint string and an evidence label.
 */
namespace GalroRa.Contracts.Sync;

public sealed record DevelopmentSyncPage(
    Guid TerminalId,
    string PageKind,
    bool IsFirstPage,
    IReadOnlyList<DevelopmentSyncFeedItem> Items,
    string Checkpoint,
    bool HasMore,
    string EvidenceLabel);
