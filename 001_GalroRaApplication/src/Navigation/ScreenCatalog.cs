/*
 * Finds canonical screen metadata by string ID in one shared entry list, and turns screen enum
 * values into those ID strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalroRa.Application.Navigation;

public static class ScreenCatalog
{
    public static IReadOnlyList<ScreenDefinition> All { get; } = ScreenCatalogData.Entries;

    /// <summary>
    /// A linear scan where the earliest matching entry wins; an unmatched id throws instead of
    /// returning null.
    /// </summary>
    public static ScreenDefinition Get(string id)
        => All.FirstOrDefault(entry => entry.Id == id)
            ?? throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown canonical screen ID.");

    /// <summary>
    /// Any value outside the eight listed members throws, including undefined numbers cast to
    /// ScreenId.
    /// </summary>
    public static string CanonicalId(ScreenId screen) => screen switch
    {
        ScreenId.Auth => "C-02",
        ScreenId.CashDesk => "C-03",
        ScreenId.Checkout => "C-04",
        ScreenId.Dashboard => "L2-01",
        ScreenId.Orders => "L2-02",
        ScreenId.Customers => "L2-06",
        ScreenId.Reports => "L3-09",
        ScreenId.Settings => "L2-15",
        _ => throw new ArgumentOutOfRangeException(nameof(screen), screen, null),
    };
}
