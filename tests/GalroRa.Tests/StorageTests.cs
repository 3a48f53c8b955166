/*
 * Tests the encrypted local store: migration, key and file handling, sealed backups and restore,
 * the backup schedule, the recovery journal, and the recovery assessment with the support bundle
 * built from it. Each test works in its own folder and database from TestDatabase.CreateAsync, by
 * default already migrated, with the migration backup on record. The services are wired by hand
 * from that harness (factory, backups, database, key), so wrong keys, missing files and
 * unavailable policies can be swapped in. Assertions check files on disk and stored rows directly
 * rather than only return values.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GalroRa.Application.Drafts;
using GalroRa.Application.Sync;
using GalroRa.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using static GalroRa.Tests.TestDatabase;

namespace GalroRa.Tests;

public class StorageTests
{
    [Fact]
    public async Task Migration_creates_every_table_in_an_encrypted_file()
    {
        using var test = await CreateAsync();

        // The harness's migration left a backup file on disk.
        Assert.NotNull(test.MigrationBackup);
        Assert.True(File.Exists(test.MigrationBackup!.Path));
        await using var db = test.Factory.CreateDbContext();
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        // Update this suffix when a newer migration becomes the latest.
        Assert.EndsWith("_AddShiftOperationsFoundation", (await db.Database.GetAppliedMigrationsAsync()).Last());
        // EF Core maps SqlQueryRaw<string> to a column named Value, which is why the name is
        // aliased.
        var tables = await db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
        foreach (var set in db.Model.GetEntityTypes().Select(x => x.GetTableName()!))
            Assert.Contains(set, tables);
        // Counts every mapped entity. Adding or removing an entity type changes this number.
        Assert.Equal(38, db.Model.GetEntityTypes().Count());
        var header = new byte[16];
        await using (var file = File.OpenRead(test.Database.DatabasePath)) file.ReadExactly(header);
        // The first 16 bytes must not be the plaintext SQLite header, showing the file is
        // encrypted on disk.
        Assert.NotEqual("SQLite format 3\0"u8.ToArray(), header);
    }

    [Fact]
    public async Task Migration_runs_only_when_pending_and_never_creates_a_database()
    {
        using var test = await CreateAsync();
        var backups = Path.Combine(test.Folder, "backups");
        var migrations = new EncryptedMigrationService(test.Factory, test.Backups, test.Database);

        // With nothing pending, migration returns null and adds no backup, so the folder still
        // holds only the harness's one file.
        Assert.Null(await migrations.MigrateExistingAsync(backups));
        Assert.Single(Directory.GetFiles(backups));
        // That backup was taken before any migration ran, so it reports no latest migration.
        Assert.Null(test.Backups.Verify(test.MigrationBackup!.Path, test.MigrationBackup.Sha256).LatestMigration);
        using var missing = new EncryptedDatabase(Path.Combine(test.Folder, "missing.db"), test.Key);
        // Migration opens only an existing file and throws rather than creating a database.
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            new EncryptedMigrationService(new EncryptedDbContextFactory(missing), new EncryptedBackupService(missing), missing).MigrateExistingAsync(backups));
    }

    [Fact]
    public async Task Encrypted_database_is_created_once_in_wal_mode_and_read_only_with_its_key()
    {
        using var test = await CreateAsync(migrate: false);

        using (var connection = test.Database.OpenExisting())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA journal_mode";
            // The database is created in WAL journal mode.
            Assert.Equal("wal", command.ExecuteScalar());
        }
        // CreateNew refuses to overwrite an existing file.
        Assert.Throws<IOException>(() => test.Database.CreateNew());
        // A 16-byte key is refused. The tests elsewhere pass 32 bytes.
        Assert.Throws<ArgumentException>(() => new EncryptedDatabase(test.Database.DatabasePath, new byte[16]));
        using var missing = new EncryptedDatabase(Path.Combine(test.Folder, "missing.db"), test.Key);
        Assert.Throws<FileNotFoundException>(() => missing.OpenExisting());
        using var otherKey = new EncryptedDatabase(test.Database.DatabasePath, RandomNumberGenerator.GetBytes(32));
        // Opening with a different 32-byte key fails inside SQLite.
        Assert.ThrowsAny<SqliteException>(() => otherKey.OpenExisting());
    }

    [Fact]
    public async Task Backup_is_sealed_verified_and_restored_to_a_new_path()
    {
        using var test = await CreateAsync();
        var probe = Guid.NewGuid();
        await using (var db = test.Factory.CreateDbContext())
        {
            db.StorageProbes.Add(new StorageProbe { Id = probe, Payload = "before backup" });
            await db.SaveChangesAsync();
        }
        var path = Path.Combine(test.Folder, "copies", "backup.db");

        var backup = test.Backups.CreateVerified(path);
        // The backup is a single self-contained file with no WAL sidecar.
        Assert.False(File.Exists(path + "-wal"));
        // The recorded hash is the uppercase hex SHA-256 of the whole file, and the length is its
        // byte size.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), backup.Sha256);
        Assert.Equal(new FileInfo(path).Length, backup.Length);
        Assert.EndsWith("_AddShiftOperationsFoundation", test.Backups.Verify(path, backup.Sha256).LatestMigration);

        using var restored = new EncryptedDatabase(Path.Combine(test.Folder, "restored", "terminal.db"), test.Key);
        // Restores into a new path, then reads back the probe saved before the backup, using the
        // same key.
        new EncryptedRestoreService(restored).RestoreNew(backup);
        await using (var db = new EncryptedDbContextFactory(restored).CreateDbContext())
            Assert.Equal("before backup", (await db.StorageProbes.SingleAsync(x => x.Id == probe)).Payload);
    }

    [Fact]
    public async Task Backup_and_restore_never_replace_and_refuse_changed_copies()
    {
        using var test = await CreateAsync();
        var path = Path.Combine(test.Folder, "backup.db");
        var backup = test.Backups.CreateVerified(path);

        // CreateVerified refuses an existing target and refuses the live database's own path.
        Assert.Throws<IOException>(() => test.Backups.CreateVerified(path));
        Assert.Throws<ArgumentException>(() => test.Backups.CreateVerified(test.Database.DatabasePath));
        // Verification fails when the hash does not match.
        Assert.Throws<InvalidDataException>(() => test.Backups.Verify(path, new string('0', 64)));
        // Restore refuses to write over an existing database.
        Assert.Throws<IOException>(() => new EncryptedRestoreService(test.Database).RestoreNew(backup));
        var bytes = File.ReadAllBytes(path);
        // Flips one byte 100 bytes from the end, so the same file no longer matches its recorded
        // hash.
        bytes[^100] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => test.Backups.Verify(path, backup.Sha256));
    }

    [Fact]
    public async Task Verified_backups_are_named_recorded_and_judged_by_age_and_file()
    {
        using var test = await CreateAsync();
        var folder = Path.Combine(test.Folder, "daily");
        var coordinator = new VerifiedBackupCoordinator(test.Factory, test.Backups, new Caller(), new DriveFreeSpaceProbe());
        var now = DateTime.UtcNow;

        // With no backup recorded, a daily backup is due and none is usable.
        Assert.True(await coordinator.NeedsDailyBackupAsync(now));
        Assert.False(await coordinator.HasUsableBackupAsync());
        var backup = await coordinator.CreateAsync(folder, "Daily", now);
        // Names follow kind, then the UTC time as yyyyMMddHHmmss, then a suffix.
        Assert.StartsWith($"daily-{now:yyyyMMddHHmmss}-", Path.GetFileName(backup.Path));
        Assert.False(await coordinator.NeedsDailyBackupAsync(now.AddHours(1)));
        // One hour later no backup is due. One day later it is due again.
        Assert.True(await coordinator.NeedsDailyBackupAsync(now.AddDays(1)));
        Assert.True(await coordinator.HasUsableBackupAsync());
        File.Delete(backup.Path);
        // Deleting the file makes a backup due again and leaves none usable, so the check looks at
        // the file as well as the record.
        Assert.True(await coordinator.NeedsDailyBackupAsync(now.AddHours(1)));
        Assert.False(await coordinator.HasUsableBackupAsync());
    }

    [Fact]
    public async Task Verified_backups_refuse_bad_requests_and_a_missing_policy()
    {
        using var test = await CreateAsync();
        var folder = Path.Combine(test.Folder, "daily");
        var coordinator = new VerifiedBackupCoordinator(test.Factory, test.Backups, new Caller(), new DriveFreeSpaceProbe());

        // A local-time timestamp is refused. Only UTC is accepted.
        await Assert.ThrowsAsync<ArgumentException>(() => coordinator.CreateAsync(folder, "Daily", DateTime.Now));
        // Only known backup kinds are accepted. "Hourly" is not one of them.
        await Assert.ThrowsAsync<ArgumentException>(() => coordinator.CreateAsync(folder, "Hourly", DateTime.UtcNow));
        // A free-space demand the drive cannot meet makes creation fail with IOException.
        await Assert.ThrowsAsync<IOException>(() => new VerifiedBackupCoordinator(test.Factory, test.Backups, new Caller { RequiredFreeBytes = long.MaxValue }, new DriveFreeSpaceProbe())
            .CreateAsync(folder, "Daily", DateTime.UtcNow));
        var unavailable = new VerifiedBackupCoordinator(test.Factory, test.Backups, new UnavailableBackupOperationsPolicy(), new DriveFreeSpaceProbe());
        // Without a policy, both creating a backup and asking whether one is due throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => unavailable.CreateAsync(folder, "Daily", DateTime.UtcNow));
        await Assert.ThrowsAsync<InvalidOperationException>(() => unavailable.NeedsDailyBackupAsync(DateTime.UtcNow));
        // None of the refused requests created the target folder.
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task Recovery_journal_tracks_runs_and_events_forward_in_time()
    {
        using var test = await CreateAsync();
        var journal = new SqliteRecoveryJournal(test.Factory);
        var now = DateTime.UtcNow;

        var run = await journal.StartRunAsync(now);
        await journal.HeartbeatAsync(run, now.AddMinutes(1));
        // Heartbeats must move forward in time. An ended run takes no more heartbeats.
        await Assert.ThrowsAsync<InvalidOperationException>(() => journal.HeartbeatAsync(run, now));
        await journal.EndRunAsync(run, now.AddMinutes(2));
        await Assert.ThrowsAsync<InvalidOperationException>(() => journal.HeartbeatAsync(run, now.AddMinutes(3)));
        // Run times must be UTC.
        await Assert.ThrowsAsync<ArgumentException>(() => journal.StartRunAsync(DateTime.Now));

        var recorded = await journal.RecordEventAsync("PRINT_UNCERTAIN", "Warning", Guid.NewGuid(), now);
        // Event codes in lower case with spaces are refused, and so is the severity "Fatal".
        await Assert.ThrowsAsync<ArgumentException>(() => journal.RecordEventAsync("print uncertain", "Warning", null, now));
        await Assert.ThrowsAsync<ArgumentException>(() => journal.RecordEventAsync("PRINT", "Fatal", null, now));
        // Resolution codes must be upper case, and an event resolves only once.
        await Assert.ThrowsAsync<ArgumentException>(() => journal.ResolveEventAsync(recorded, "reprinted", now));
        await journal.ResolveEventAsync(recorded, "REPRINTED", now.AddMinutes(1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => journal.ResolveEventAsync(recorded, "REPRINTED", now.AddMinutes(2)));

        await using var db = test.Factory.CreateDbContext();
        // A run ended through EndRunAsync is stored as CleanExit.
        Assert.Equal("CleanExit", (await db.ApplicationRuns.SingleAsync()).Status);
        Assert.Equal("Resolved", (await db.RecoveryEvents.SingleAsync()).Status);
    }

    [Fact]
    public async Task Recovery_assessment_counts_open_work_and_the_support_bundle_carries_only_counts()
    {
        using var test = await CreateAsync();
        // This sale is the one later left with an unknown delivery outcome.
        var (shiftId, productId, uncertain, _) = await test.SaleAsync();
        await test.SellAsync(ToDraft(Quote(productId), shiftId));
        var outbound = new SqliteOutboundDeliveryStore(test.Factory);
        await outbound.StageAsync(await outbound.ReadSourceAsync(uncertain.RequestId, default), new OutboundPayload("sale.cash", 1, "{}"), default);
        var claim = (await outbound.ClaimNextAsync(DateTime.UtcNow, default))!;
        await outbound.FinishAsync(claim, new OutboundDeliveryResult(claim.Source.OperationId, OutboundOutcome.OutcomeUnknown, null, null, null), DateTime.UtcNow, default);
        // Claims a receipt print job and leaves it unfinished, adding one open print item.
        await new SqliteReceiptPrintQueue(test.Factory).ClaimNextAsync(DateTime.UtcNow, default);
        await new SqliteCashCheckoutAttemptStore(test.Factory).PrepareAsync(ToDraft(Quote(productId), shiftId), default);
        // Saves an active, empty cart draft as open work.
        await new SqliteCartDraftStore(test.Factory).SaveAsync(new CartDraft(Guid.NewGuid(), StoreId, TerminalId, EmployeeId, 0, CartDraftStatus.Active, 0, 0, [], DateTime.UtcNow), 0);
        var journal = new SqliteRecoveryJournal(test.Factory);
        // Starts a run with no end, so the assessment reports an unclean run.
        await journal.StartRunAsync(DateTime.UtcNow);
        await journal.RecordEventAsync("DRAWER_UNKNOWN", "Critical", null, DateTime.UtcNow);
        await using (var db = test.Factory.CreateDbContext())
        {
            // A pending review is added directly, with no terminal id.
            db.RejectedSaleReviews.Add(new RejectedSaleReviewRecord { OperationId = Guid.NewGuid(), SaleId = Guid.NewGuid(), StoreId = StoreId, ReasonCode = "TAX", RecordedAtUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        var assessment = new SqliteRecoveryAssessment(test.Factory, test.Database);

        // Each kind of open work set up above counts once. The unended run makes the mode
        // InspectionOnly with reason UNCLEAN_RUN_REVIEW.
        Assert.Equal(new RecoveryAssessment("InspectionOnly", "UNCLEAN_RUN_REVIEW", 1, 1, 1, 1, 1, 1, 1, 1), await assessment.InspectAsync());
        var path = Path.Combine(test.Folder, "support", "health.json");
        await new SanitizedSupportBundle(assessment, new Caller()).ExportNewAsync(EmployeeId, path, "1.4.0+build.7");
        using (var bundle = JsonDocument.Parse(File.ReadAllText(path)))
        {
            // The bundle holds exactly 12 top-level properties, one of them the unknown outbound
            // count.
            Assert.Equal(12, bundle.RootElement.EnumerateObject().Count());
            Assert.Equal(1, bundle.RootElement.GetProperty("UnknownOutbound").GetInt32());
        }
        var bundles = new SanitizedSupportBundle(assessment, new Caller());
        // Export refuses an existing path and a version string containing a space.
        await Assert.ThrowsAsync<IOException>(() => bundles.ExportNewAsync(EmployeeId, path, "1.4.0"));
        await Assert.ThrowsAsync<ArgumentException>(() => bundles.ExportNewAsync(EmployeeId, path + ".2", "1.4 beta"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new SanitizedSupportBundle(assessment, new UnavailableSupportExportAuthorizer()).ExportNewAsync(EmployeeId, path + ".3", "1.4.0"));
    }

    [Fact]
    public async Task Recovery_assessment_requires_recovery_for_an_unmigrated_or_unreadable_store()
    {
        using var test = await CreateAsync(migrate: false);
        var unmigrated = await new SqliteRecoveryAssessment(test.Factory, test.Database).InspectAsync();
        // An unmigrated store requires recovery with reason SCHEMA_UPDATE_REQUIRED.
        Assert.Equal(("RecoveryRequired", "SCHEMA_UPDATE_REQUIRED"), (unmigrated.Mode, unmigrated.ReasonCode));
        using var otherKey = new EncryptedDatabase(test.Database.DatabasePath, RandomNumberGenerator.GetBytes(32));
        // A wrong key is reported as LOCAL_STORE_UNAVAILABLE rather than thrown.
        Assert.Equal("LOCAL_STORE_UNAVAILABLE", (await new SqliteRecoveryAssessment(new EncryptedDbContextFactory(otherKey), otherKey).InspectAsync()).ReasonCode);
    }
}
