/*
 * Searches and replaces one store's catalog products in the database that
 * EncryptedDbContextFactory opens. SearchAsync normalizes the query, then either returns a single
 * exact barcode hit or pages through active rows whose SKU or name starts with the term.
 * ReplaceVerifiedAsync validates the whole incoming list before opening a context. Inside one
 * transaction it deactivates every existing row for the store and upserts the supplied products,
 * so rows missing from the list stay inactive. Both methods rely on Normalize, so stored Search*
 * columns and query terms compare in the same trimmed, upper-invariant form.
 */
using Microsoft.EntityFrameworkCore;
using GalroRa.Application.Catalog;

namespace GalroRa.Infrastructure.Persistence;

/// <summary>Encrypted lookup and replacement of verified catalog products.</summary>
public sealed class EncryptedProductCatalog : IProductCatalog
{
    private readonly EncryptedDbContextFactory _factory;
    public EncryptedProductCatalog(EncryptedDbContextFactory factory) => _factory = factory;

    public async Task<IReadOnlyList<CatalogProduct>> SearchAsync(
        ProductSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        // Rejects an empty store, a negative offset and page sizes outside 1 to 100 before
        // touching the database.
        if (request.StoreId == Guid.Empty || request.Offset < 0 || request.PageSize is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(request));

        var term = Normalize(request.Query);
        var category = request.Category is null ? null : Normalize(request.Category);
        await using var db = _factory.CreateDbContext();
        // No-tracking query, since results are only mapped to CatalogProduct and never saved.
        var candidates = db.CatalogProducts.AsNoTracking()
            .Where(x => x.StoreId == request.StoreId && x.IsActive);
        if (term.Length != 0)
        {
            // An exact normalized barcode match takes priority over prefix search.
            var exact = await candidates.FirstOrDefaultAsync(
                x => x.SearchBarcode == term, cancellationToken);
            // A barcode hit is a single-row result: page one gets it, and any later offset gets an
            // empty page.
            if (exact is not null) return request.Offset == 0 ? new[] { Map(exact) } : Array.Empty<CatalogProduct>();
            var end = term + char.MaxValue;
            candidates = candidates.Where(x =>
                (x.SearchSku.CompareTo(term) >= 0 && x.SearchSku.CompareTo(end) < 0) ||
                (x.SearchName.CompareTo(term) >= 0 && x.SearchName.CompareTo(end) < 0));
        }
        // Category filtering is exact after normalization, so " food" and "FOOD" select the same
        // rows.
        if (category is not null) candidates = candidates.Where(x => x.SearchCategory == category);
        // Name then SKU gives a stable order, so Skip/Take pages don't shift between calls.
        var rows = await candidates.OrderBy(x => x.SearchName).ThenBy(x => x.SearchSku)
            .Skip(request.Offset).Take(request.PageSize).ToArrayAsync(cancellationToken);
        return rows.Select(Map).ToArray();
    }

    public async Task ReplaceVerifiedAsync(
        Guid storeId,
        IReadOnlyList<CatalogProduct> products,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(products);
        // Every product must belong to the target store, because the replacement deactivates that
        // store's rows.
        if (storeId == Guid.Empty || products.Any(x => x.StoreId != storeId))
            throw new ArgumentException("Catalog scope does not match the store.");
        // Uniqueness is checked on Id, on normalized SKU and on normalized non-blank barcodes. For
        // example, "ab " and "AB" collide as SKUs. Blank barcodes are excluded from both sides of
        // the count.
        if (products.Select(x => x.Id).Distinct().Count() != products.Count ||
            products.Select(x => Normalize(x.Sku)).Distinct().Count() != products.Count ||
            products.Where(x => !string.IsNullOrWhiteSpace(x.Barcode))
                    .Select(x => Normalize(x.Barcode!)).Distinct().Count() !=
                    products.Count(x => !string.IsNullOrWhiteSpace(x.Barcode)))
            throw new ArgumentException("Catalog identity, SKU and barcode must be unique.");
        foreach (var product in products)
        {
            // Per-row limits: lengths up to 128 (Name 512, UnitCode 32), scale 0 to 6,
            // non-negative price, a three-letter uppercase A–Z currency and a UTC effective date.
            if (product.Id == Guid.Empty || string.IsNullOrWhiteSpace(product.Sku) ||
                product.Sku.Length > 128 || product.Barcode?.Length > 128 ||
                string.IsNullOrWhiteSpace(product.Name) || product.Name.Length > 512 ||
                product.Category is null || product.Category.Length > 128 ||
                string.IsNullOrWhiteSpace(product.UnitCode) || product.UnitCode.Length > 32 ||
                product.QuantityScale is < 0 or > 6 || product.UnitPriceMinor < 0 ||
                product.CurrencyCode.Length != 3 || product.CurrencyCode.Any(c => c is < 'A' or > 'Z') ||
                string.IsNullOrWhiteSpace(product.PriceVersion) || product.PriceVersion.Length > 128 ||
                product.EffectiveFromUtc.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Catalog row is invalid.");
        }

        await using var db = _factory.CreateDbContext();
        // The deactivation and the upserts commit together, or none of them do.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        var rows = await db.CatalogProducts.Where(x => x.StoreId == storeId).ToArrayAsync(cancellationToken);
        var byId = rows.ToDictionary(x => x.Id);
        // Every stored row starts inactive. Only products in the list are reactivated, using their
        // own IsActive value.
        foreach (var row in rows) row.IsActive = false;
        foreach (var product in products)
        {
            // Unknown ids become new records. Known ids are updated in place.
            if (!byId.TryGetValue(product.Id, out var row))
            {
                row = new CatalogProductRecord { Id = product.Id, StoreId = storeId };
                db.CatalogProducts.Add(row);
            }
            // Display columns keep the trimmed original text. The matching Search* columns hold
            // the normalized form that SearchAsync queries.
            row.Sku = product.Sku.Trim();
            row.SearchSku = Normalize(product.Sku);
            row.Barcode = string.IsNullOrWhiteSpace(product.Barcode) ? null : product.Barcode.Trim();
            row.SearchBarcode = row.Barcode is null ? null : Normalize(row.Barcode);
            row.Name = product.Name.Trim();
            row.SearchName = Normalize(product.Name);
            row.Category = product.Category.Trim();
            row.SearchCategory = Normalize(product.Category);
            row.UnitCode = product.UnitCode.Trim();
            row.QuantityScale = product.QuantityScale;
            row.UnitPriceMinor = product.UnitPriceMinor;
            row.CurrencyCode = product.CurrencyCode;
            row.PriceVersion = product.PriceVersion;
            row.EffectiveFromUtc = product.EffectiveFromUtc;
            row.IsActive = product.IsActive;
        }
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    private static string Normalize(string value) => value.Trim().ToUpperInvariant();
    /// <summary>
    /// Marks the stored effective time as UTC so callers get Kind Utc whatever kind the store
    /// returned.
    /// </summary>
    private static CatalogProduct Map(CatalogProductRecord x) => new(x.Id, x.StoreId, x.Sku,
        x.Barcode, x.Name, x.Category, x.UnitCode, x.QuantityScale, x.UnitPriceMinor,
        x.CurrencyCode, x.PriceVersion,
        DateTime.SpecifyKind(x.EffectiveFromUtc, DateTimeKind.Utc), x.IsActive);
}
