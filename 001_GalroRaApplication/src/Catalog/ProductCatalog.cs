/*
 * Checks a product search request before handing it to a catalog. ProductLookup rejects a bad
 * store id, paging window or over-long text by throwing, and otherwise passes the same request to
 * the injected IProductCatalog.
 */
namespace GalroRa.Application.Catalog;

public sealed record CatalogProduct(
    Guid Id,
    Guid StoreId,
    string Sku,
    string? Barcode,
    string Name,
    string? Category,
    string UnitCode,
    int QuantityScale,
    long UnitPriceMinor,
    string CurrencyCode,
    string PriceVersion,
    DateTime EffectiveFromUtc,
    bool IsActive);

public sealed record ProductSearchRequest(
    Guid StoreId,
    string Query,
    string? Category,
    int Offset = 0,
    int PageSize = 40);

public interface IProductCatalog
{
    Task<IReadOnlyList<CatalogProduct>> SearchAsync(
        ProductSearchRequest request,
        CancellationToken cancellationToken = default);
    Task ReplaceVerifiedAsync(
        Guid storeId,
        IReadOnlyList<CatalogProduct> products,
        CancellationToken cancellationToken = default);
}

public sealed class ProductLookup(IProductCatalog catalog)
{
    public Task<IReadOnlyList<CatalogProduct>> SearchAsync(
        ProductSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Page size must be 1 to 100 and offset zero or more, so PageSize 0 or 101 throws before
        // the catalog is queried.
        if (request.StoreId == Guid.Empty ||
            request.PageSize is < 1 or > 100 ||
            request.Offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request));
        }

        // A null Category skips this check, because the null-conditional length is null and the
        // comparison is false.
        if (request.Query.Length > 128 || request.Category?.Length > 128)
        {
            throw new ArgumentException("Product search input is too long.");
        }

        return catalog.SearchAsync(request, cancellationToken);
    }
}
