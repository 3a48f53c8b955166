/*
 * Holds the location of the local storage database and key, and makes and checks database backups.
 * The coordinator checks the timestamp, kind and free disk space, has the backup service create
 * and then re-verify a backup file, and records the verified result in the database. Later checks
 * read those records back newest first and re-verify the file on disk, so a record whose file is
 * missing, altered or unreadable counts as unusable. The policy and free-space probe are
 * interfaces, so the thresholds come from whichever implementation the caller passes in.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace GalroRa.Infrastructure.Persistence;
public static class StoragePaths
{
    /// <summary>
    /// Resolves under the current user's local application data folder, so each OS user gets their
    /// own database and key file.
    /// </summary>
    public static string DataDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GalroRa","Storage");
    public static string DatabasePath=>Path.Combine(DataDirectory,"terminal.db");
    public static string ProtectedKeyPath=>Path.Combine(DataDirectory,"terminal.key");
}
public sealed class StorageProbe{public Guid Id{get;set;}public string Payload{get;set;}=string.Empty;public DateTime? RecordedAtUtc{get;set;}}
public sealed record VerifiedBackup(string Path,string Sha256,long Length,DateTime CreatedAtUtc,string LatestMigration);
/// <summary>
/// Every property read throws, so any coordinator given this policy fails before touching disk or
/// the database.
/// </summary>
public sealed class UnavailableBackupOperationsPolicy:IBackupOperationsPolicy
{public long RequiredFreeBytes=>throw new InvalidOperationException("Backup disk policy is unavailable.");public TimeSpan MaximumBackupAge=>throw new InvalidOperationException("Backup age policy is unavailable.");}
/// <summary>
/// Measures the drive holding the full path's root, not the directory itself.
/// </summary>
public sealed class DriveFreeSpaceProbe:IFreeSpaceProbe{public long AvailableBytes(string path)=>new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;}
public sealed class VerifiedBackupCoordinator
{
    private EncryptedDbContextFactory factory;
    private EncryptedBackupService backups;
    private IBackupOperationsPolicy policy;
    private IFreeSpaceProbe freeSpace;

    public VerifiedBackupCoordinator(EncryptedDbContextFactory factory,EncryptedBackupService backups,IBackupOperationsPolicy policy,IFreeSpaceProbe freeSpace)
    {
        this.factory=factory;
        this.backups=backups;
        this.policy=policy;
        this.freeSpace=freeSpace;
    }

    public async Task<VerifiedBackup> CreateAsync(string directory,string kind,DateTime nowUtc,CancellationToken ct=default)
    {
        // Only these three kinds are accepted; a local or unspecified DateTime is rejected so
        // stored times and file names stay in UTC.
        if(nowUtc.Kind!=DateTimeKind.Utc || kind is not("Daily" or "ShiftClose" or "PreMigration")) throw new ArgumentException("Backup kind or timestamp is invalid.");
        string resolved=Path.GetFullPath(directory);
long required=policy.RequiredFreeBytes;
// A zero or negative requirement is treated as a broken policy and fails, just as too little free
// space does.
if(required<=0 || freeSpace.AvailableBytes(resolved)<required)throw new IOException("Verified backup requires more free disk space.");
// The name looks like "shiftclose-<14-digit UTC time>-<32 hex chars>.db", so two backups in the
// same second still differ.
string target=Path.Combine(resolved,$"{kind.ToLowerInvariant()}-{nowUtc:yyyyMMddHHmmss}-{Guid.NewGuid():N}.db");
        var first=backups.CreateVerified(target);
        // The hash returned by creation is checked again, and the record is built only from this
        // second result.
        var final=backups.Verify(first.Path,first.Sha256);
        await using var db=factory.CreateDbContext();
        db.DatabaseBackups.Add(new DatabaseBackupRecord{Id=Guid.NewGuid(),Kind=kind,PathReference=final.Path,Sha256=final.Sha256,Length=final.Length,LatestMigration=final.LatestMigration,VerifiedAtUtc=nowUtc});
        await db.SaveChangesAsync(ct);
        return final;
    }

    public async Task<bool> NeedsDailyBackupAsync(DateTime nowUtc,CancellationToken ct=default)
    { if(nowUtc.Kind!=DateTimeKind.Utc)throw new ArgumentException("UTC time is required.");
        var age=policy.MaximumBackupAge; if(age<=TimeSpan.Zero)throw new InvalidOperationException("Backup age policy is invalid.");
        await using var db=factory.CreateDbContext();
        var latest=await db.DatabaseBackups.AsNoTracking().Where(x=>x.Kind=="Daily" && x.Status=="Verified").OrderByDescending(x=>x.VerifiedAtUtc).FirstOrDefaultAsync(ct);
        // True when there is no verified daily row, when its age has reached the limit (24h limit,
        // 25h old gives true), or when the file no longer matches.
        return latest is null || nowUtc-latest.VerifiedAtUtc>=age || !VerifyRecord(latest);
    }

    public async Task<bool> HasUsableBackupAsync(CancellationToken ct=default)
    {
        await using var db=factory.CreateDbContext();
        // Scans newest first and stops at the first row whose file still verifies; no rows, or
        // none passing, gives false.
        foreach(var row in await db.DatabaseBackups.AsNoTracking()
            .Where(x=>x.Status=="Verified").OrderByDescending(x=>x.VerifiedAtUtc).ToArrayAsync(ct))
                if(VerifyRecord(row)) return true;
        return false;
    }
    /// <summary>
    /// Only these file, data, access, SQLite and crypto failures count as an invalid backup; any
    /// other exception still propagates.
    /// </summary>
    private bool VerifyRecord(DatabaseBackupRecord row) { try { var verified=backups.Verify(row.PathReference,row.Sha256); return verified.Length==row.Length && verified.LatestMigration==row.LatestMigration; } catch(Exception e) when(e is IOException or InvalidDataException or UnauthorizedAccessException or SqliteException or CryptographicException) { return false; } }
}
