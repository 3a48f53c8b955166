/*
 * Declares the abstractions that persistence code consults for free disk space, backup thresholds
 * and the authorization of shift, stock-count, support-export and rejected-sale-review actions.
 */
namespace GalroRa.Infrastructure.Persistence;

public interface IFreeSpaceProbe
{
    /// <summary>
    /// Reports the free space, in bytes, for the storage that holds the given path.
    /// </summary>
    long AvailableBytes(string path);
}

/// <summary>
/// A null or blank result refuses the close; a non-blank string is the approval reference.
/// </summary>
public interface IShiftClosePolicy { Task<string?> AuthorizeAsync(ShiftCloseContext context, CancellationToken ct); }

public interface IShiftOperationsAuthorizer
{ Task<string?> AuthorizeAsync(string action, Guid storeId, Guid actorId, long amountMinor, CancellationToken ct); }

public interface IStockCountAuthorizer
{ Task<string?> AuthorizeAsync(StockCountRequest request, CancellationToken ct); }

public interface ISupportExportAuthorizer { Task<bool> CanExportAsync(Guid actorId, CancellationToken ct); }

public interface IRejectedSaleReviewAuthorizer
{ Task<bool> CanStartReviewAsync(Guid actorId, Guid storeId, CancellationToken cancellationToken); }

/// <summary>
/// Gives backup checks a minimum free-byte requirement and an oldest acceptable backup age.
/// </summary>
public interface IBackupOperationsPolicy
{
    long RequiredFreeBytes { get; }
    TimeSpan MaximumBackupAge { get; }
}
