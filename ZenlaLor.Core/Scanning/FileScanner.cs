/*
 * Classifies a file from its path, contents and attributes into a list of findings by running
 * heuristics chosen by extension. ScanFile sends executable extensions to AnalyzeExecutable, a PE
 * header and section parser that builds a score and a list of reasons. It adds file-name checks in
 * deep mode and text pattern checks for script-like extensions. The Entropy, DecodeText and
 * HasUpxFirstSection helpers feed these checks. No state is shared between calls; each call builds
 * and returns its own lists.
 */
using System.Buffers.Binary;
using System.Text;
using App.Text;
using ZenlaLor.Core;

namespace ZenlaLor.Scanning;

public static class FileScanner
{
    /// <summary>
    /// Works only on the bytes passed in; path is used just for its extension and name and is
    /// copied into every finding. Below level 2 nothing is checked.
    /// </summary>
    public static List<Finding> ScanFile(string path, byte[] bytes, bool deep, int level, FileAttributes attributes)
    {
        var findings = new List<Finding>();
        if (level < 2) return findings;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        string name = Path.GetFileName(path).ToLowerInvariant();
        // Parse once, inspect entropy/sections once, then layer targeted patterns over the same prefix.
        if (ext == StringPool.GetString120() || ext == StringPool.GetString121() || ext == StringPool.GetString122() || ext == StringPool.GetString123())
        {
            var pe = AnalyzeExecutable(bytes);
            // A status that AnalyzeExecutable returns only for files outside its size range is
            // reported under the same category as the oversize-text finding below, not through
            // Add.
            if (pe.Status == StringPool.GetString124()) findings.Add(new(path, StringPool.GetString125(), StringPool.GetString126(), null, 0, null));
            // When this deep check fires, the else branch is skipped, so the family-and-reasons
            // finding is replaced by this fixed score of 80.
            if (pe.Status == StringPool.GetString127() && deep && ext == StringPool.GetString120() && HasUpxFirstSection(bytes)) Add(StringPool.GetString128(), true, 80);
            else if (pe.Status == StringPool.GetString129() || pe.Status == StringPool.GetString127()) Add(StringPool.GetString130() + pe.Family + StringPool.GetString131() + string.Join(StringPool.GetString132(), pe.Reasons), pe.Status == StringPool.GetString129(), pe.Score);
        }
        if (deep && (ext == StringPool.GetString120() || ext == StringPool.GetString123() || ext == StringPool.GetString133())) {
            // The deep name checks run only for the three extensions tested above, and each adds a
            // finding with no score and the non-malicious status.
            if ((attributes & FileAttributes.Hidden) != 0) Add(StringPool.GetString134(), false, 0);
            if (new[] { StringPool.GetString135(), StringPool.GetString136(), StringPool.GetString137(), StringPool.GetString138(), StringPool.GetString139(), StringPool.GetString140(), StringPool.GetString141(), StringPool.GetString142(), StringPool.GetString143(), StringPool.GetString144() }.Any(name.EndsWith)) Add(StringPool.GetString145(), false, 0);
            // Counts trailing spaces in the name before its last four characters; for example, "a"
            // plus 12 spaces plus the suffix gives 12, which reaches the threshold of 10. Only
            // files under 512,000 bytes are checked.
            if (name.EndsWith(StringPool.GetString120()) && bytes.Length < 512_000) { var stem = name[..^4]; if (stem.Reverse().TakeWhile(c => c == ' ').Count() >= 10) Add(StringPool.GetString146(), false, 0); }
            if (name.Contains(StringPool.GetString147()) || name.Contains(StringPool.GetString148()) || name.Contains(StringPool.GetString149())) Add(StringPool.GetString150(), false, 0);
            // U+202E is the Unicode right-to-left override character.
            if (name.Contains('\u202e')) Add(StringPool.GetString151(), false, 0);
        }
        if (ext == StringPool.GetString152() || ext == StringPool.GetString153() || ext == StringPool.GetString154() || ext == StringPool.GetString155() || ext == StringPool.GetString156() || ext == StringPool.GetString157() || ext == StringPool.GetString158() || ext == StringPool.GetString159() || ext == StringPool.GetString160() || ext == StringPool.GetString161() || ext == StringPool.GetString162() || ext == StringPool.GetString163() || name == StringPool.GetString85())
        {
            // Deep mode decodes up to 5 MiB, otherwise 1 MiB; only that prefix is searched, and
            // anything past it is reported below.
            int limit = deep ? 5 * 1024 * 1024 : 1024 * 1024;
            string text = DecodeText(bytes.AsSpan(0, Math.Min(bytes.Length, limit)));
            string low = text.ToLowerInvariant();
            if (bytes.Length > limit) findings.Add(new(path, StringPool.GetString125(), StringPool.GetString164(), null, 0, null));
            // Needs at least 8192 bytes, and then either an MZ header at offset 0 or one of the
            // text conditions on the lowercased prefix.
            if ((ext == StringPool.GetString153() || ext == StringPool.GetString154()) && bytes.Length >= 8192 && (bytes.AsSpan().StartsWith("MZ"u8) || low.Contains(StringPool.GetString165()) || (low.Contains(StringPool.GetString166()) && low.Contains('\0'))))
                Add(StringPool.GetString167(), true, 80);
            if (ext == StringPool.GetString153() && text.Contains(StringPool.GetString168()) && text.Contains(StringPool.GetString169())) Add(StringPool.GetString170(), true, 75);
            if (ext == StringPool.GetString152() && text.Contains(StringPool.GetString171()) && text.Contains(StringPool.GetString172())) Add(StringPool.GetString173(), true, 75);
            if (ext == StringPool.GetString157() && text.Contains(StringPool.GetString174()) && text.Contains(StringPool.GetString175())) Add(StringPool.GetString176(), true, 75);
            // Files with the extension excluded here are pattern-checked only when they are
            // 524,288 bytes or less.
            if (deep && (ext != StringPool.GetString161() || bytes.Length <= 524_288)) {
                var scriptIndicators = ScriptMarkers.Count(low.Contains);
                var scriptRiskHits = ScriptRiskMarkers.Count(low.Contains);
                // Convergence needs two risk markers plus at least one execution marker, and
                // applies only to two extensions.
                bool scriptRiskConvergence = (ext == StringPool.GetString155() || ext == StringPool.GetString156()) && scriptRiskHits >= 2 && ExecutionMarkers.Any(low.Contains);
                // A single script marker is enough, while risk markers alone need three hits.
                if (scriptIndicators >= 1 || scriptRiskHits >= 3 || scriptRiskConvergence) Add(StringPool.GetString177(), true, 70);
                // Fires only when the text has at least one term from each of four nested groups;
                // the first group also accepts any '#'.
                if (low.Contains(StringPool.GetString178()) || low.Contains('#')) {
                    if (low.Contains(StringPool.GetString179()) || low.Contains(StringPool.GetString180())) {
                        if (low.Contains(StringPool.GetString181()) || low.Contains(StringPool.GetString182())) {
                            if (low.Contains(StringPool.GetString183()) || low.Contains(StringPool.GetString184())) Add(StringPool.GetString185(), true, 75);
                        }
                    }
                }
                if (name == StringPool.GetString85()) { if (low.Contains(StringPool.GetString186()) || low.Contains(StringPool.GetString187())) Add(StringPool.GetString188(), false, 0); }
            }
        }
        return findings;

        // Local helper that captures path and findings; the malicious flag selects one of two
        // status strings, and score defaults to 0.
        void Add(string reason, bool malicious = false, int score = 0) => findings.Add(new(path, malicious ? StringPool.GetString270() : StringPool.GetString269(), reason, null, score, null));
    }

    /// <summary>
    /// These lists are matched with Contains against lowercased text, so only lowercase entries can
    /// ever match.
    /// </summary>
    static readonly string[] ScriptMarkers = { StringPool.GetString240(), StringPool.GetString241(), StringPool.GetString242(), StringPool.GetString243(), StringPool.GetString244(), StringPool.GetString245(), StringPool.GetString246(), StringPool.GetString247() };
    static readonly string[] ScriptRiskMarkers = { StringPool.GetString248(), StringPool.GetString249(), StringPool.GetString250(), StringPool.GetString251(), StringPool.GetString252(), StringPool.GetString198(), StringPool.GetString199(), StringPool.GetString253(), StringPool.GetString254(), StringPool.GetString255() };
    static readonly string[] ExecutionMarkers = { StringPool.GetString256(), StringPool.GetString257(), StringPool.GetString258(), StringPool.GetString259(), StringPool.GetString260(), StringPool.GetString261(), StringPool.GetString262(), StringPool.GetString263(), StringPool.GetString264(), StringPool.GetString265(), StringPool.GetString266(), StringPool.GetString267(), StringPool.GetString268() };
    /// <summary>
    /// Shannon entropy in bits per byte, from 0 up to 8. Two byte values in equal numbers give 1.0,
    /// and all 256 values in equal numbers give 8.0. An empty span leaves every count at zero, so
    /// the loop never divides and the result is 0.
    /// </summary>
    static double Entropy(ReadOnlySpan<byte> bytes)
    {
        Span<int> counts = stackalloc int[256];
        counts.Clear();
        foreach (var b in bytes) counts[b]++;
        double entropy = 0; foreach (var c in counts) if (c > 0) { double p = (double)c / bytes.Length; entropy -= p * Math.Log2(p); } return entropy;
    }
    /// <summary>
    /// Strips a UTF-16 LE, UTF-16 BE or UTF-8 byte order mark and decodes with the matching
    /// encoding. Without a mark it uses Latin-1, which maps each byte to one char, so NUL bytes and
    /// byte offsets are kept.
    /// </summary>
    public static string DecodeText(ReadOnlySpan<byte> bytes) => bytes.StartsWith(new byte[]{0xff,0xfe}) ? Encoding.Unicode.GetString(bytes[2..]) : bytes.StartsWith(new byte[]{0xfe,0xff}) ? Encoding.BigEndianUnicode.GetString(bytes[2..]) : bytes.StartsWith(new byte[]{0xef,0xbb,0xbf}) ? Encoding.UTF8.GetString(bytes[3..]) : Encoding.Latin1.GetString(bytes);
    static bool HasUpxFirstSection(byte[] bytes)
    {
        // Searches only the first 64 KiB, lowercased.
        string text = Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, 65536)).ToLowerInvariant();
        int strong = new[]{ StringPool.GetString189(), StringPool.GetString190(), StringPool.GetString191(), StringPool.GetString192(), StringPool.GetString193(), StringPool.GetString194(), StringPool.GetString195() }.Count(text.Contains);
        int weak = new[]{ StringPool.GetString196(), StringPool.GetString197(), StringPool.GetString198(), StringPool.GetString199(), StringPool.GetString200(), StringPool.GetString201(), StringPool.GetString202(), StringPool.GetString203(), StringPool.GetString204(), StringPool.GetString205(), StringPool.GetString206() }.Count(text.Contains);
        // Because && binds tighter than ||, this means two strong hits, or one strong hit with
        // three weak ones, or six weak hits on their own.
        return strong >= 2 || strong >= 1 && weak >= 3 || weak >= 6;
    }

    /// <summary>
    /// Every parse failure returns early with a minimum score of 0. Past the header checks, score
    /// is the running total of Signal calls, and the first matching rule in the cascade at the end
    /// sets the status.
    /// </summary>
    public static ScanResult AnalyzeExecutable(byte[] bytes)
    {
        var reasons = new List<string>();
        int score = 0;
        // Accepts only files from 4096 bytes up to 26,214,400 bytes (25 MiB); since the minimum
        // exceeds 0x40, the e_lfanew read that follows stays in bounds.
        if (bytes.Length < 4096 || bytes.Length > 26_214_400) return Result(StringPool.GetString124(), StringPool.GetString207(), 0);
        var span = bytes.AsSpan();
        if (!span.StartsWith("MZ"u8)) return Result(StringPool.GetString208(), StringPool.GetString207(), 0);
        // e_lfanew must leave at least 256 bytes after the PE header offset, so the signature and
        // COFF fields read next are in range.
        uint lfanew = ReadUInt32(0x3c); if (lfanew < 64 || lfanew > bytes.Length - 256) return Result(StringPool.GetString208(), StringPool.GetString207(), 0);
        int ntHeader = (int)lfanew; if (!span.Slice(ntHeader, 4).SequenceEqual("PE\0\0"u8)) return Result(StringPool.GetString208(), StringPool.GetString207(), 0);
        // The section count and optional header size are read from the COFF header, which follows
        // the 4-byte signature; the optional header starts 24 bytes past the signature.
        var sections = ReadUInt16(ntHeader + 6); var optSize = ReadUInt16(ntHeader + 20); int optional = ntHeader + 24;
        // Limits the section count to 1–96 and makes sure every 40-byte section header fits in the
        // file before the loop reads them.
        if (sections > 96 || sections == 0 || optSize < 96 || optional + optSize + sections*40 > bytes.Length) return Result(StringPool.GetString208(), StringPool.GetString207(), 0);
        // 0x10b is PE32 and 0x20b is PE32+.
        var magic = ReadUInt16(optional); if (magic is not (0x10b or 0x20b)) return Result(StringPool.GetString208(), StringPool.GetString207(), 0);
        // AddressOfEntryPoint, an RVA compared against each section's virtual range below.
        var ep = ReadUInt32(optional + 16);
        var overlap = false; bool hasExecSection=false,packerMarker=false,overlapCode=false,pointerAnomaly=false,epInside=false,entropySampled=false,highEntropyExec=false;
        int writeExec = 0;
        long maxEndRaw=0; string? firstGeneric=null;
        for (int i=0;i<sections;i++)
        {
            // The section headers follow the optional header, using the size declared in the COFF
            // header and not a fixed size.
            int header = optional + optSize + i*40; var name = Encoding.ASCII.GetString(bytes, header, 8).TrimEnd('\0').ToLowerInvariant();
            uint vs=ReadUInt32(header+8),va=ReadUInt32(header+12),sizeRaw=ReadUInt32(header+16),ptrRaw=ReadUInt32(header+20),chars=ReadUInt32(header+36);
            // The end offset is computed as a long so that a uint pointer plus size cannot wrap;
            // maxEndRaw marks where overlay data begins.
            long end = (long)ptrRaw + sizeRaw; maxEndRaw=Math.Max(maxEndRaw,end);
            bool rangeOk = ptrRaw>0 && sizeRaw>0 && end <= bytes.Length;
            // Keeps the first matching name across all sections; later sections never replace it.
            firstGeneric ??= new[]{ StringPool.GetString209(), StringPool.GetString210(), StringPool.GetString211(), StringPool.GetString212(), StringPool.GetString213() }.FirstOrDefault(name.Contains);
            // Entropy is sampled from at most the first 32 KiB of the section, and only when the
            // raw range lies inside the file. 7.55 is close to the 8-bit maximum.
            if (name.StartsWith(StringPool.GetString214(), StringComparison.Ordinal)) { packerMarker=true; Signal(35, StringPool.GetString215()); if(rangeOk && Entropy(bytes.AsSpan((int)ptrRaw,(int)Math.Min(sizeRaw,32768)))>=7.55){highEntropyExec=true;Signal(16,StringPool.GetString216());} }
            // All three of the execute, read and write flags must be set.
            bool exec = (chars & 0xE0000000u) == 0xE0000000;
            // The first such section scores 14 and each further one scores 2. Only the first
            // in-range one is sampled for entropy.
            if (exec) { hasExecSection=true; writeExec++; Signal(writeExec==1?14:2,StringPool.GetString217()); if(rangeOk && !entropySampled){entropySampled=true;if(Entropy(bytes.AsSpan((int)ptrRaw,(int)Math.Min(sizeRaw,32768)))>=7.55){highEntropyExec=true;Signal(12,StringPool.GetString218());}} }
            // For example, a 4 MiB virtual size over 32 KiB of raw data gives a ratio of 128 and
            // fires.
            if (sizeRaw>0 && vs>=0x200000 && sizeRaw<=0x10000 && (double)vs/sizeRaw>=128) { pointerAnomaly=true; Signal(26,StringPool.GetString219()); }
            if (name==StringPool.GetString220() && (sizeRaw>=0x80000 && sizeRaw>=bytes.Length*0.30)) {overlap=true;Signal(28,StringPool.GetString221());}
            if (name==StringPool.GetString220() && (chars & 0x20000000)!=0) {overlapCode=true;Signal(30,StringPool.GetString222());}
            // Comparing as ulong keeps va plus the size from overflowing. packerMarker may come
            // from an earlier section, not necessarily this one.
            if (ep>0 && ep>=va && ep<(ulong)va+Math.Max(vs,sizeRaw) && (exec || packerMarker)) { epInside=true; Signal(10,StringPool.GetString223()); }
        }
        // Bytes after the furthest raw section end; this is 0 when no section has raw data or the
        // sections reach the end of the file.
        long extra = maxEndRaw>0 && maxEndRaw<bytes.Length ? bytes.Length-maxEndRaw : 0;
        bool overlayArchive=false, overlayEncrypted=false;
        if (extra>=131072){
            // Only the first 4 KiB of the overlay is checked for signatures and text markers.
            var tail=span.Slice((int)maxEndRaw,(int)Math.Min(extra,4096));
            var tailText=Encoding.Latin1.GetString(tail).ToLowerInvariant();
            overlayArchive=tail.StartsWith("PK\x03\x04"u8)||tail.StartsWith("PK\x05\x06"u8)||tail.StartsWith("PK\x07\x08"u8)||tail.StartsWith("MSCF"u8)||tail.StartsWith(new byte[]{0x37,0x7a,0xbc,0xaf,0x27,0x1c})||tail.StartsWith("Rar!"u8)||tail.StartsWith(new byte[]{0x1f,0x8b})||new[]{ StringPool.GetString224(), StringPool.GetString225(), StringPool.GetString226(), StringPool.GetString227(), StringPool.GetString228(), StringPool.GetString229(), StringPool.GetString230(), StringPool.GetString231() }.Any(tailText.Contains);
            // A negative signal lowers the score.
            if(overlayArchive) Signal(-18,StringPool.GetString232());
            // Entropy is sampled from up to 64 KiB of the overlay.
            overlayEncrypted=Entropy(span.Slice((int)maxEndRaw,(int)Math.Min(extra,65536)))>=7.55;
            if(overlayEncrypted&&!overlayArchive) Signal(18,StringPool.GetString233());
        }
        // Returns before any of the malicious-status rules when a generic section name is present,
        // none of the strong structure signals fired, and the overlay is archive-like or under 128
        // KiB.
        if (firstGeneric!=null && !overlap && !overlapCode && !pointerAnomaly && !packerMarker && (overlayArchive || extra < 131072))
            return Result(StringPool.GetString234(), StringPool.GetString207(), 0);
        if(hasExecSection && (overlap||overlapCode||pointerAnomaly)) return Result(StringPool.GetString129(),StringPool.GetString235(),80);
        if(packerMarker && (highEntropyExec||epInside)) return Result(StringPool.GetString129(),StringPool.GetString236(),75);
        // For example, a 10 MiB file with a 3 MiB overlay has a ratio of 0.3, so it misses the 70
        // rule (0.35 needed) but meets the 55 rule.
        if(overlayEncrypted && !overlayArchive) { double ratio=extra/(double)bytes.Length; if(extra>=2_097_152&&ratio>=.35) return Result(StringPool.GetString127(),StringPool.GetString237(),70); if(extra>=524_288&&ratio>=.20) return Result(StringPool.GetString127(),StringPool.GetString238(),55); }
        if(overlayArchive) return Result(StringPool.GetString234(),StringPool.GetString207(),0);
        // Score bands are below 35, from 35 to 64, and 65 and above.
        return score<35?Result(StringPool.GetString234(),StringPool.GetString207(),0):score>=65?Result(StringPool.GetString129(),StringPool.GetString239(),0):Result(StringPool.GetString127(),StringPool.GetString239(),0);

        // The score is clamped to 0–100 and then raised to minScore. The reasons list is passed by
        // reference, not copied.
        ScanResult Result(string status, string family = "", int minScore = 0) => new(status, Math.Max(Math.Clamp(score, 0, 100), minScore), family, reasons);
        void Signal(int points, string reason) { score += points; reasons.Add(reason); }
        // Reads little-endian, as PE fields are; the bounds checks above keep each read inside the
        // array.
        uint ReadUInt32(int pos) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(pos, 4));
        ushort ReadUInt16(int pos) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(pos, 2));
    }

    public sealed record ScanResult(string Status, int Score, string Family, List<string> Reasons);
}
