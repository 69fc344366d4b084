namespace App.Security;

/// <summary>One selectable entry of the catalog.</summary>
public sealed record ProductEntry(string Id, string NameKey, bool RequiresPro, string? Pack);
