namespace GalroRa.Infrastructure.Persistence;

public sealed class InsufficientStockException : InvalidOperationException
{
    public InsufficientStockException(Guid productId)
        : base("Stock on hand does not cover the sale.") => ProductId = productId;

    /// <summary>
    /// The product whose stock fell short.
    /// </summary>
    public Guid ProductId { get; }
}
