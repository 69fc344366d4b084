namespace ZenlaLor.Infrastructure;

/// <summary>Codes SystemInventory reports for entries it could not read or resolve.</summary>
public static class AnalysisErrors
{
    public const string UnresolvedPersistenceCommand = "unresolved-persistence-command";
    public const string InventoryLimitReached = "inventory-limit-reached";
    public const string PersistenceEnumerationFailed = "persistence-enumeration-failed";
    public const string ServiceCommandRequiresPrivileges = "service-command-requires-privileges";
}
