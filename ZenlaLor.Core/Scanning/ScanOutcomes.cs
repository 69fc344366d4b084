/*
 * Shared string labels for scan outcomes and failure codes.
 */
namespace ZenlaLor.Scanning;
public static class ScanOutcomes { public const string Quarantined = "Quarantined"; public const string Ignored = "Ignored"; }
/// <summary>
/// Clock and Proxy are fetched from AppData.StringKeys on each access; Damaged is a constant.
/// </summary>
public static class FailureCodes { public static string Clock => AppData.StringKeys.HB(); public static string Proxy => AppData.StringKeys.Ha(); public const string Damaged = "engine-damaged"; }
