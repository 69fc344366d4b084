namespace ZenlaLor.Scanning;
/// <summary>
/// Found threats end in one of these two outcome strings; compare against these constants, not
/// literals.
/// </summary>
public static class ScanOutcomes { public const string Quarantined = "Quarantined"; public const string Ignored = "Ignored"; }
public static class FailureCodes { public const string Clock = "clock-wrong"; public const string Proxy = "proxy-login"; public const string Damaged = "engine-damaged"; }
