/*
 * Keeps a queue of receipt print jobs whose string status moves from Pending, or a retry-due
 * Failed, to Printing when claimed. FinishAsync then records Printed, Failed or OutcomeUnknown.
 * Each public method opens its own context in a serializable transaction and stages an audit row
 * with every status change. A claim issues a fresh ClaimId that FinishAsync must present, and
 * MarkInterruptedUnknownAsync clears claims left in Printing. RequestReprintAsync adds a new
 * Pending job that reuses the original job's receipt snapshot.
 */
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Text.Json;
using GalroRa.Application.Hardware;

namespace GalroRa.Infrastructure.Persistence;

public sealed class SqliteReceiptPrintQueue : IReceiptPrintQueue
{
    private readonly EncryptedDbContextFactory _factory;
    private readonly IReprintAuthorization _reprintAuthorization;
    private readonly IReceiptPrinterProfileProvider _profiles;
    /// <summary>
    /// When the authorization or profile provider is null, a DenyReprintAuthorization or
    /// UnavailableReceiptPrinterProfileProvider is used instead. Claiming and finishing do not use
    /// either one.
    /// </summary>
    public SqliteReceiptPrintQueue(
        EncryptedDbContextFactory factory,
        IReprintAuthorization? reprintAuthorization = null,
        IReceiptPrinterProfileProvider? profiles = null)
    { _factory = factory; _reprintAuthorization = reprintAuthorization ?? new DenyReprintAuthorization(); _profiles = profiles ?? new UnavailableReceiptPrinterProfileProvider(); }

    public async Task<ClaimedReceiptPrintJob?> ClaimNextAsync(DateTime nowUtc, CancellationToken cancellationToken)
    {
        await using var db = _factory.CreateDbContext();
        await using var transaction = await db.Database.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken);

        PrintJobRecord? record;
        ReceiptPrinterProfile? profile;
        // Loops until a job's stored profile deserializes, is Configured and passes Validate. Each
        // job that fails is saved as NeedsConfiguration, which no longer matches the query, so the
        // next pass reaches the following job.
        while (true)
        {
            var candidate = await db.PrintJobs
                .Where(x => x.Status == "Pending" ||
                            (x.Status == "Failed" && x.NextAttemptAtUtc <= nowUtc))
                .OrderBy(x => x.CreatedAtUtc)
                .FirstOrDefaultAsync(cancellationToken);
            if (candidate is null)
            {
                // Committing here also keeps any NeedsConfiguration updates made by earlier
                // passes.
                await transaction.CommitAsync(cancellationToken);
                return null;
            }

            record = candidate;
            profile = null;
            // Blank or malformed JSON leaves profile null, which the Configured check treats as
            // invalid.
            if (!string.IsNullOrWhiteSpace(record.PrinterProfileSnapshotJson))
                try { profile = JsonSerializer.Deserialize<ReceiptPrinterProfile>(record.PrinterProfileSnapshotJson); }
                catch (JsonException) { }
            var profileValid = profile is { Configured: true };
            if (profileValid)
                try { profile!.Validate(); } catch (ArgumentException) { profileValid = false; }
            if (profileValid) break;
            record.Status = "NeedsConfiguration";
            record.LastErrorCode = "PRINTER_PROFILE_MISSING";
            AddAudit(db, record, "NeedsConfiguration", record.LastErrorCode, nowUtc);
            await db.SaveChangesAsync(cancellationToken);
        }

        // SingleAsync throws unless exactly one snapshot matches both ids. The transaction is then
        // disposed uncommitted, which also drops the loop's NeedsConfiguration updates.
        var receipt = await db.ReceiptSnapshots.AsNoTracking()
            .SingleAsync(x => x.Id == record.ReceiptSnapshotId &&
                              x.SaleId == record.SaleId, cancellationToken);

        record.Status = "Printing";
        // checked makes an AttemptCount of int.MaxValue throw instead of wrapping negative.
        record.AttemptCount = checked(record.AttemptCount + 1);
        record.ClaimedAtUtc = nowUtc;
        // FinishAsync compares this per-claim id, so a finish carrying an older claim's id is
        // refused.
        record.ClaimId = Guid.NewGuid();
        record.NextAttemptAtUtc = null;
        AddAudit(db, record, "Claimed", null, nowUtc);

        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return new ClaimedReceiptPrintJob(
            record.Id, record.SaleId, record.ReceiptSnapshotId, record.ClaimId.Value,
            record.JobType, profile!,
            receipt.LocalReceiptJson, record.AttemptCount);
    }

    public async Task FinishAsync(
        ClaimedReceiptPrintJob job,
        ReceiptPrintResult result,
        DateTime nowUtc,
        CancellationToken cancellationToken)
    {
        await using var db = _factory.CreateDbContext();
        await using var transaction = await db.Database.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken);

        var record = await db.PrintJobs.SingleAsync(
            x => x.Id == job.JobId,
            cancellationToken);

        // Fails when the job is no longer Printing or has a different ClaimId, as after
        // MarkInterruptedUnknownAsync clears it or a previous FinishAsync ran.
        if (record.Status != "Printing" ||
            record.ClaimId != job.ClaimId)
        {
            throw new InvalidOperationException("Print claim is no longer current.");
        }

        // This runs after the claim test but before any field changes. A null code is allowed.
        if (result.ErrorCode is { Length: > 64 })
            throw new ArgumentException("Print error code is too long.");
        // Any outcome other than Printed or NotSent becomes OutcomeUnknown, which the claim query
        // never picks up again, so it is never retried automatically.
        record.Status = result.Outcome switch
        {
            ReceiptPrintOutcome.Printed => "Printed",
            ReceiptPrintOutcome.NotSent => "Failed",
            _ => "OutcomeUnknown"
        };
        record.LastErrorCode = result.ErrorCode;
        record.PrintedAtUtc = result.Outcome == ReceiptPrintOutcome.Printed
            ? nowUtc
            : null;
        // AttemptCount 3 gives nowUtc plus 15 seconds, while any count of 60 or more gives 300
        // seconds.
        record.NextAttemptAtUtc = result.Outcome == ReceiptPrintOutcome.NotSent
            // Backoff of 5 seconds per attempt, capped at 5 minutes.
            ? nowUtc.AddSeconds(Math.Min(300, 5 * Math.Min(record.AttemptCount, 60)))
            : null;
        record.ClaimId = null;
        record.ClaimedAtUtc = null;

        AddAudit(
            db, record, record.Status,
            result.ErrorCode, nowUtc);

        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task<int> MarkInterruptedUnknownAsync(
        DateTime nowUtc,
        CancellationToken cancellationToken)
    {
        await using var db = _factory.CreateDbContext();
        await using var transaction = await db.Database.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken);
        // Every job still Printing is marked, whatever its ClaimedAtUtc. AttemptCount is kept.
        var interrupted = await db.PrintJobs
            .Where(x => x.Status == "Printing")
            .ToArrayAsync(cancellationToken);
        foreach (var record in interrupted)
        {
            record.Status = "OutcomeUnknown";
            record.LastErrorCode = "PROCESS_INTERRUPTED";
            record.ClaimId = null;
            record.ClaimedAtUtc = null;
            AddAudit(db, record, "OutcomeUnknown", "PROCESS_INTERRUPTED", nowUtc);
        }
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return interrupted.Length;
    }

    public async Task<Guid> RequestReprintAsync(Guid saleId, Guid employeeId, string reason, CancellationToken cancellationToken)
    {
        // Arguments and authorization are checked before any context opens. The reason must be
        // non-blank and at most 512 characters.
        if (saleId == Guid.Empty || employeeId == Guid.Empty || string.IsNullOrWhiteSpace(reason) || reason.Length > 512)
            throw new ArgumentException("Reprint requires sale, actor and reason.");
        if (!await _reprintAuthorization.AuthorizeAsync(saleId, employeeId, reason, cancellationToken))
            throw new UnauthorizedAccessException("Reprint is not authorized.");
        await using var db = _factory.CreateDbContext();
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        // SingleAsync throws when the sale has no Original job or several.
        var original = await db.PrintJobs.AsNoTracking().SingleAsync(x => x.SaleId == saleId && x.JobType == "Original", cancellationToken);
        // Captures the current profile and serializes it into the job, so ClaimNextAsync later
        // validates this snapshot, not whatever profile exists at print time.
        var printerProfile = _profiles.Capture(); printerProfile.Validate();
        if (!printerProfile.Configured) throw new InvalidOperationException("A configured printer is required for reprint.");
        // CreatedAtUtc comes from DateTime.UtcNow, not a caller time, and also stamps the
        // ReprintRequested audit.
        var record = new PrintJobRecord { Id = Guid.NewGuid(), SaleId = saleId, ReceiptSnapshotId = original.ReceiptSnapshotId, JobType = "Reprint", Status = "Pending", PrinterProfileSnapshotJson = JsonSerializer.Serialize(printerProfile), RequestedByEmployeeId = employeeId, RequestReason = reason, CreatedAtUtc = DateTime.UtcNow };
        db.PrintJobs.Add(record); AddAudit(db, record, "ReprintRequested", "AUTHORIZED", record.CreatedAtUtc);
        await db.SaveChangesAsync(cancellationToken); await transaction.CommitAsync(cancellationToken);
        return record.Id;
    }

    /// <summary>
    /// Only stages the row, so it is written by the caller's SaveChangesAsync inside the caller's
    /// transaction. EmployeeId is copied from the job's RequestedByEmployeeId.
    /// </summary>
    private static void AddAudit(
        AppDbContext db,
        PrintJobRecord job,
        string eventType,
        string? reasonCode,
        DateTime atUtc)
    {
        db.PrintJobAudits.Add(new PrintJobAuditRecord
        {
            Id = Guid.NewGuid(),
            PrintJobId = job.Id,
            EmployeeId = job.RequestedByEmployeeId,
            EventType = eventType,
            ReasonCode = reasonCode,
            OccurredAtUtc = atUtc
        });
    }
}
