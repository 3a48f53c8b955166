/*
 * Restores a verified backup into a database path that must not exist yet. The backup's hash is
 * checked at its source and again after it is copied to a uniquely named temporary file beside the
 * destination. Only then is the copy moved into place. The finally block removes the temporary
 * file when any step fails.
 */
namespace GalroRa.Infrastructure.Persistence;

public sealed class EncryptedRestoreService(EncryptedDatabase destinationDatabase)
{
    public void RestoreNew(VerifiedBackup backup)
    {
        var destination = destinationDatabase.DatabasePath;
        // Existing databases are never overwritten.
        if (File.Exists(destination)) throw new IOException("The destination database already exists; restore will not replace it.");
        var service = new EncryptedBackupService(destinationDatabase);
        service.Verify(backup.Path, backup.Sha256);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temporary = destination + ".restore-" + Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(backup.Path, temporary);
            service.Verify(temporary, backup.Sha256);
            // File.Move without overwrite also fails if a file appeared at the destination since
            // the earlier check.
            File.Move(temporary, destination);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
