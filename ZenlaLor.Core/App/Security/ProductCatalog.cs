namespace App.Security;

/// <summary>The selectable entries and lookups over them.</summary>
public static class ProductCatalog
{
    public const string Robot = "robot";
    public const string Guardian = "guardian";
    public const string Nova = "nova";
    public const string Ninja = "ninja";
    public const string Umbra = "umbra";
    public const string Atlas = "atlas";
    public const string Shield = "shield";

    public static IReadOnlyList<ProductEntry> All => Entries;

    /// <summary>The entry with <paramref name="id"/>, or the first entry.</summary>
    public static ProductEntry FindById(string id, IReadOnlyList<ProductEntry>? catalog = null)
    {
        catalog ??= All;
        // Unknown ids fall back to the first entry; an empty catalog throws here.
        return catalog.FirstOrDefault(entry => entry.Id == id) ?? catalog[0];
    }

    /// <summary>
    /// The entry with <paramref name="id"/> when it is free or
    /// <paramref name="pro"/> is set; otherwise the first free entry.
    /// </summary>
    public static ProductEntry FindAvailable(string id, bool pro, IReadOnlyList<ProductEntry>? catalog = null)
    {
        catalog ??= All;
        var entry = FindById(id, catalog);
        if (!entry.RequiresPro || pro)
        {
            return entry;
        }

        // Throws when the catalog has no free entry.
        return catalog.First(candidate => !candidate.RequiresPro);
    }

    /// <summary>
    /// The entry <paramref name="offset"/> places away from the one with
    /// <paramref name="id"/>, wrapping around in both directions.
    /// </summary>
    public static ProductEntry FindOffset(string id, int offset, IReadOnlyList<ProductEntry>? catalog = null)
    {
        catalog ??= All;
        var index = 0;
        // The loop does not stop at the first hit, so with duplicate ids the last match wins; an
        // unknown id starts from index 0.
        for (var i = 0; i < catalog.Count; i++)
        {
            if (catalog[i].Id == id)
            {
                index = i;
            }
        }

        // Adding the count before the second modulo keeps the index non-negative: with 7 entries,
        // index 0 and offset -1 give ((-1 % 7) + 7) % 7 = 6. An empty catalog divides by zero.
        return catalog[((index + offset) % catalog.Count + catalog.Count) % catalog.Count];
    }

    /// <summary>
    /// Order matters: FindById falls back to the first entry, FindAvailable to the first free one,
    /// and FindOffset steps by position.
    /// </summary>
    private static readonly IReadOnlyList<ProductEntry> Entries =
    [
        new ProductEntry(LiteralStrings.aF(), LiteralStrings.af(), false, LiteralStrings.aG()),
        new ProductEntry(LiteralStrings.ag(), LiteralStrings.aH(), true, LiteralStrings.ah()),
        new ProductEntry(LiteralStrings.aI(), LiteralStrings.ai(), true, LiteralStrings.aJ()),
        new ProductEntry(LiteralStrings.aj(), LiteralStrings.aK(), true, LiteralStrings.ak()),
        new ProductEntry(LiteralStrings.aL(), LiteralStrings.al(), true, LiteralStrings.aM()),
        new ProductEntry(LiteralStrings.am(), LiteralStrings.aN(), true, LiteralStrings.an()),
        new ProductEntry(LiteralStrings.aO(), LiteralStrings.ao(), false, null),
    ];
}
