/*
 * Renders a ScanSummary either as indented JSON or as an HTML page built from markup fragments in
 * LiteralStrings. Labels and headers are translated through the Localizer. Every summary value and
 * translated string passes through HtmlEncodeValue before it is appended.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ZenlaLor.Core;

namespace App.Security;

public static class ScanReportFormatter
{
    public static string ToJson(ScanSummary summary) =>
        JsonSerializer.Serialize(summary, new JsonSerializerOptions { WriteIndented = true });

    public static string ToHtml(ScanSummary summary, Localizer text)
    {
        var html = new StringBuilder(LiteralStrings.CJ());
        html.Append(LiteralStrings.Cj()).Append(HtmlEncodeValue(summary.Started)).Append(LiteralStrings.CK())
            .Append(HtmlEncodeValue(summary.Outcome)).Append(LiteralStrings.Ck())
            .Append(HtmlEncodeValue(summary.Path)).Append(LiteralStrings.Ck());
        // Each of the four counters is written as its translated label followed by the raw number;
        // numbers are not encoded.
        foreach (var (label, count) in new (string, long)[]
                 {
                     (LiteralStrings.CL(), summary.Examined),
                     (LiteralStrings.Cl(), summary.Detected),
                     (LiteralStrings.CM(), summary.Skipped),
                     (LiteralStrings.Cm(), summary.Observations),
                 })
        {
            html.Append(HtmlEncodeValue(text[label])).Append(LiteralStrings.CN()).Append(count).Append(LiteralStrings.CK());
        }
        html.Append(LiteralStrings.Ck()).Append(HtmlEncodeValue(summary.Error)).Append(LiteralStrings.Cn());
        foreach (string header in new[] { LiteralStrings.CO(), LiteralStrings.Co(), LiteralStrings.CP(), LiteralStrings.Cp() })
        {
            html.Append(LiteralStrings.CQ()).Append(HtmlEncodeValue(text[header])).Append(LiteralStrings.Cq());
        }
        html.Append(LiteralStrings.CR());
        foreach (Finding finding in summary.Findings)
        {
            // Each finding becomes one row. Two known Action values map to translated labels, and
            // any other value falls back to LiteralStrings.t().
            html.Append(LiteralStrings.Cr()).Append(HtmlEncodeValue(finding.Kind)).Append(LiteralStrings.CS())
                .Append(HtmlEncodeValue(finding.Path)).Append(LiteralStrings.CS())
                .Append(HtmlEncodeValue(finding.Detail)).Append(LiteralStrings.CS())
                .Append(HtmlEncodeValue(finding.Action == LiteralStrings.Cs() ? text[LiteralStrings.Ct()]
                    : finding.Action == LiteralStrings.CT() ? text[LiteralStrings.CU()]
                    : LiteralStrings.t()))
                .Append(LiteralStrings.Cu());
        }
        // The omitted-details count is inserted through the localized format string, then the
        // whole result is encoded.
        html.Append(LiteralStrings.CV()).Append(HtmlEncodeValue(text.TranslateFormat(LiteralStrings.Cv(), new object[] { summary.OmittedDetails })))
            .Append(LiteralStrings.CW()).Append(HtmlEncodeValue(text[LiteralStrings.Cw()])).Append(LiteralStrings.CX());
        return html.ToString();
    }

    internal static string HtmlEncodeValue(object value)
    {
        // Null values become LiteralStrings.t() before encoding, so null never throws here.
        string text = value?.ToString() ?? LiteralStrings.t();
        return WebUtility.HtmlEncode(text);
    }
}
