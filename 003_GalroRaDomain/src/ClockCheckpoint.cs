namespace GalroRa.Domain;

/// <summary>
/// The last local and trusted server times seen before a restart.
/// </summary>
public sealed record ClockCheckpoint(DateTimeOffset LastObservedUtc, DateTimeOffset LastTrustedServerUtc);
