namespace GalroRa.Infrastructure.Persistence;

public sealed class InsufficientStockException : InvalidOperationException
{
    /// <summary>
    /// Read-only and never assigned here, so it keeps its default empty value.
    /// </summary>
    public Guid ProductId { get; }
}
