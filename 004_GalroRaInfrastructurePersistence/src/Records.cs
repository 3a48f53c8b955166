/*
 * Holds plain persistence shapes for application runs, recovery events and verified backups, plus
 * the support-health export. SanitizedSupportBundle first checks the actor through an
 * ISupportExportAuthorizer and validates the version string. Only then does it ask
 * SqliteRecoveryAssessment for its current state and write a fixed set of mode, reason and count
 * fields as JSON to a new file. With UnavailableSupportExportAuthorizer plugged in, every export
 * is refused.
 */
using System.Linq.Expressions;

namespace GalroRa.Infrastructure.Persistence;

public sealed class ApplicationRunRecord
{
    public Guid Id { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime LastHeartbeatUtc { get; set; }
    public DateTime? EndedAtUtc { get; set; }
    public string Status { get; set; } = "Running";
}

public sealed class RecoveryEventRecord
{
    public Guid Id { get; set; }
    public Guid? ReferenceId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Status { get; set; } = "Open";
    public DateTime DetectedAtUtc { get; set; }
    public DateTime? ResolvedAtUtc { get; set; }
    public string? ResolutionCode { get; set; }
}

public sealed class DatabaseBackupRecord
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string PathReference { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long Length { get; set; }
    public string? LatestMigration { get; set; }
    public string Status { get; set; } = "Verified";
    public DateTime VerifiedAtUtc { get; set; }
}

/// <summary>
/// Answers false for every actor, so ExportNewAsync throws UnauthorizedAccessException before
/// reading anything.
/// </summary>
public sealed class UnavailableSupportExportAuthorizer : ISupportExportAuthorizer
{
    public Task<bool> CanExportAsync(Guid actorId, CancellationToken ct) => Task.FromResult(false);
}

public sealed class SanitizedSupportBundle
{
    private readonly SqliteRecoveryAssessment assessment;
    private readonly ISupportExportAuthorizer authorizer;

    public SanitizedSupportBundle(SqliteRecoveryAssessment assessment, ISupportExportAuthorizer authorizer)
    {
        this.assessment = assessment; this.authorizer = authorizer;
    }

    // No raw SQL, exception type, prepared request, local path or cash figure is serialized.
    public async Task ExportNewAsync(Guid actorId, string destination, string appVersion,
        CancellationToken ct = default)
    {
        // An empty actor id is refused without calling the authorizer, and this check runs before
        // any assessment or file work.
        if (actorId == Guid.Empty || !await authorizer.CanExportAsync(actorId, ct))
            throw new UnauthorizedAccessException("Verified support-export permission is unavailable.");
        // Accepts 1 to 64 characters of ASCII letters, digits, '.', '-' and '+': "2.1.0+build5"
        // passes, while "2.1 beta" fails on the space.
        if (string.IsNullOrWhiteSpace(appVersion) || appVersion.Length > 64 ||
            !appVersion.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+'))
            throw new ArgumentException("Application version is invalid.");
        // The assessment is read only after the authorization and argument checks have passed.
        var recovery = await assessment.InspectAsync(ct);
        var model = new
        {
            SchemaVersion = "GalroRa-Sanitized-Health-1", AppVersion = appVersion,
            Mode = recovery.Mode, ReasonCode = recovery.ReasonCode, OpenRuns = recovery.OpenRuns,
            PreparedAttempts = recovery.PreparedAttempts, RecoverableDrafts = recovery.RecoverableDrafts,
            UncertainPrintJobs = recovery.UncertainPrintJobs, PendingOutbound = recovery.PendingOutbound,
            UnknownOutbound = recovery.UnknownOutbound, PendingReviews = recovery.PendingReviews,
            OpenRecoveryRecords = recovery.OpenRecoveryEvents
        };
        var full = Path.GetFullPath(destination);
        // Creates any missing parent directories of the resolved path.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // FileMode.CreateNew throws IOException if the file already exists, so an earlier export
        // is never overwritten.
        await using var stream = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await System.Text.Json.JsonSerializer.SerializeAsync(stream, model, cancellationToken: ct);
        await stream.FlushAsync(ct);
    }
}
