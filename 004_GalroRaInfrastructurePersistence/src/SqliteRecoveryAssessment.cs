/*
 * Checks that the local SQLite store opens and passes integrity, then counts unfinished work
 * across its tables without changing anything. The raw integrity check runs on its own connection,
 * then an EF context checks for pending migrations and runs the counts. A failing check or one of
 * the caught exceptions yields a RecoveryRequired result with zeroed counts and a reason code
 * instead.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

public sealed record RecoveryAssessment(
    string Mode,
    string ReasonCode,
    int OpenRuns,
    int PreparedAttempts,
    int RecoverableDrafts,
    int UncertainPrintJobs,
    int PendingOutbound,
    int UnknownOutbound,
    int PendingReviews,
    int OpenRecoveryEvents);

public sealed class SqliteRecoveryAssessment(
    EncryptedDbContextFactory factory,
    EncryptedDatabase database)
{
    public async Task<RecoveryAssessment> InspectAsync(CancellationToken ct = default)
    {
        try
        {
            // The raw connection and command are disposed before the EF context is created, so
            // this method never holds both at once.
            using (var connection = database.OpenExisting())
            using (var integrity = connection.CreateCommand())
            {
                integrity.CommandText = "PRAGMA integrity_check";
                // integrity_check returns the single text ok for a sound file; any other text, or
                // null from a non-string result, is treated as corruption.
                var check = integrity.ExecuteScalar() as string;
                if (check is not "ok") return Unavailable("DATABASE_INTEGRITY");
            }
            await using var db = factory.CreateDbContext();
            var pending = await db.Database.GetPendingMigrationsAsync(ct);
            if (pending.Any()) return Unavailable("SCHEMA_UPDATE_REQUIRED");
            var openRuns = await db.ApplicationRuns.CountAsync(x => x.Status == "Running", ct);
            // Counts checkout attempts whose RequestId has no matching sale, meaning prepared but
            // never turned into a sale.
            var preparedAttempts = await db.CashCheckoutAttempts
                .CountAsync(x => !db.Sales.Any(s => s.RequestId == x.RequestId), ct);
            var recoverableDrafts = await db.CartDrafts
                .CountAsync(x => x.Status == "Active" || x.Status == "Parked", ct);
            var printIssues = await db.PrintJobs
                .CountAsync(x => x.Status == "Printing" || x.Status == "OutcomeUnknown" || x.Status == "Failed", ct);
            var pendingOutbound = await db.SyncOutbox.CountAsync(x => x.Status == "Pending", ct);
            var unknownOutbound = await db.SyncOutbox
                .CountAsync(x => x.Status == "InFlight" || x.Status == "OutcomeUnknown", ct);
            var pendingReviews = await db.RejectedSaleReviews
                .CountAsync(x => x.Status == "Rejected" || x.Status == "UnderReview", ct);
            var openEvents = await db.RecoveryEvents.CountAsync(x => x.Status == "Open", ct);
            // The reason code depends only on open runs: with 0 open runs and 5 pending outbound
            // rows it still reports LOCAL_STORE_VERIFIED.
            return new RecoveryAssessment("InspectionOnly",
                openRuns > 0 ? "UNCLEAN_RUN_REVIEW" : "LOCAL_STORE_VERIFIED",
                openRuns, preparedAttempts, recoverableDrafts, printIssues,
                pendingOutbound, unknownOutbound, pendingReviews, openEvents);
        }
        catch (Exception ex) when (
            ex is IOException || ex is InvalidOperationException ||
            ex is SqliteException || ex is CryptographicException)
        {
            // Only the four listed exception types are mapped here; others, including
            // cancellation, propagate to the caller.
            return Unavailable("LOCAL_STORE_UNAVAILABLE");
        }
    }

    private static RecoveryAssessment Unavailable(string reason) => new(
        "RecoveryRequired", reason, 0, 0, 0, 0, 0, 0, 0, 0);
}
