/*
 * Immutable record pairing an id and name with an optional culture.
 */
namespace App.Security;

public sealed record LocalizedItem(string Id, string Name, string Culture = "")
{
}
