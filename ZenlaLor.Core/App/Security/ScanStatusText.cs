/*
 * Picks one localized status line for a scan, checking cancellation, then error, then detections,
 * so a cancelled scan with detections still reports cancellation.
 */
using ZenlaLor.Core;

namespace App.Security;

public static class ScanStatusText
{
    public static string Describe(ScanSummary summary, Localizer text)
    {
        if (summary.Cancelled) return text[LiteralStrings.Cx()];
        if (summary.Error != null) return text[LiteralStrings.CY()];
        if (summary.Detected > 0) return text.TranslateFormat(LiteralStrings.Cy(), new object[] { summary.Detected });
        return text[LiteralStrings.CZ()] + LiteralStrings.e() + text[LiteralStrings.Cz()];
    }
}
