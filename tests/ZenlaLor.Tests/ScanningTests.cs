/*
 * Exercises the scanning helpers through their public entry points. FileScanner.AnalyzeExecutable
 * is fed a minimal PE image built here in memory, then broken copies of it. ExtensionFilter is
 * checked for matching names and for the level at which it stops filtering. NewVolumeDetector is
 * checked for its baseline-then-difference behaviour across successive calls.
 */
using System.Buffers.Binary;
using App.Text;
using ZenlaLor.Core;
using ZenlaLor.Scanning;

namespace ZenlaLor.Tests;

public class ScanningTests
{
    /// <summary>A PE image with one writable-executable section whose virtual size dwarfs its raw data.</summary>
    internal static byte[] CraftedExecutable()
    {
        // The image is 8192 zero bytes, and only the fields written below are set.
        var bytes = new byte[8192];
        "MZ"u8.CopyTo(bytes);
        // The DOS header field at 0x3c holds the PE header offset: 0x80 here.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(0x3c), 0x80);
        "PE\0\0"u8.CopyTo(bytes.AsSpan(0x80));
        // The COFF header follows the 4-byte signature, so its fields sit at 0x84 onward: 0x86 =
        // 0x80 + 6.
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(0x86), 1);      // sections
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(0x94), 224);    // optional header size
        // The optional header starts at 0x80 + 24 = 0x98; 0x10b marks the PE32 layout.
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(0x98), 0x10b);  // magic
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(0x98 + 16), 0x1000); // entry point
        // The section table starts right after the optional header, at 0x98 + 224 = 0x178.
        int section = 0x98 + 224;
        // A virtual size of 0x200000 against 0x1000 raw bytes is a 512-fold difference.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(section + 8), 0x200000); // virtual size
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(section + 12), 0x1000);  // virtual address
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(section + 16), 0x1000);  // raw size
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(section + 20), 0x400);   // raw pointer
        // The section characteristics are code, execute, read and write: 0x20 | 0x20000000 |
        // 0x40000000 | 0x80000000.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(section + 36), 0xE0000020);
        return bytes;
    }

    [Fact]
    public void AnalyzeExecutableFlagsAWritableExecutableSectionWithAPointerAnomaly()
    {
        var result = FileScanner.AnalyzeExecutable(CraftedExecutable());

        Assert.Equal(StringPool.GetString129(), result.Status);
        Assert.Equal(StringPool.GetString235(), result.Family);
        // The expected values are read through the same StringPool accessors the scanner uses, so
        // only the score 80 is pinned as a literal.
        Assert.Equal(80, result.Score);
        Assert.Equal([StringPool.GetString217(), StringPool.GetString219(), StringPool.GetString223()], result.Reasons);
    }

    [Fact]
    public void AnalyzeExecutableGivesSmallAndMalformedFilesTheirOwnStatus()
    {
        // A 100-byte buffer gets a status of its own, separate from the malformed cases that
        // follow.
        Assert.Equal(StringPool.GetString124(), FileScanner.AnalyzeExecutable(new byte[100]).Status);
        var notMz = CraftedExecutable();
        notMz[0] = (byte)'X';
        Assert.Equal(StringPool.GetString208(), FileScanner.AnalyzeExecutable(notMz).Status);
        var badOffset = CraftedExecutable();
        // At offset 8000 the buffer holds zeros rather than a PE signature, and 8000 + 24 + 224 =
        // 8248 overruns the 8192 bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(badOffset.AsSpan(0x3c), 8000);
        Assert.Equal(StringPool.GetString208(), FileScanner.AnalyzeExecutable(badOffset).Status);
    }

    [Fact]
    public void ExtensionFilterMatchesExtensionsWithoutDotOrCaseAndScansEverythingFromLevelThree()
    {
        var filter = ExtensionFilter.BuildFilter(2, ["exe", "LNK"]);

        Assert.True(ExtensionFilter.IsFiltered(filter, "/drive/Setup.EXE"));
        Assert.True(ExtensionFilter.IsFiltered(filter, "/drive/a.lnk"));
        // This name passes although json is not in the list.
        Assert.True(ExtensionFilter.IsFiltered(filter, "/drive/.zenlalor-engine.json"));
        Assert.False(ExtensionFilter.IsFiltered(filter, "/drive/notes.txt"));
        // A bare name equal to an extension, or a name ending in a dot, has no extension to match.
        Assert.False(ExtensionFilter.IsFiltered(filter, "/drive/exe"));
        Assert.False(ExtensionFilter.IsFiltered(filter, "/drive/trailing."));
        Assert.True(ExtensionFilter.BuildFilter(2, [])!.SetEquals(ExtensionFilter.Defaults));
        // From level three BuildFilter returns null, and a null filter passes every path (next
        // asserts).
        Assert.Null(ExtensionFilter.BuildFilter(3, ["exe"]));
        Assert.True(ExtensionFilter.IsFiltered(null, "/drive/notes.txt"));
    }

    [Fact]
    public void NewVolumeDetectorReportsDrivesAddedOrSwappedAfterTheBaseline()
    {
        var detector = new NewVolumeDetector();
        // The first call only records a baseline and reports nothing.
        Assert.Empty(detector.GetNewVolumes([new UsbVolume("E:\\", "A", "1")]));

        // Roots match ignoring case, so e:\ is the E:\ already seen, and only F:\ is new.
        var found = detector.GetNewVolumes([new UsbVolume("e:\\", "A", "1"), new UsbVolume("F:\\", "B", "2")]);
        Assert.Equal("F:\\", Assert.Single(found).Root);

        // The same root with a different identity counts as a new drive.
        var swapped = detector.GetNewVolumes([new UsbVolume("E:\\", "C", "3"), new UsbVolume("F:\\", "B", "2")]);
        Assert.Equal("3", Assert.Single(swapped).Identity);
        // Two roots that differ only in case within one call are rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => detector.GetNewVolumes([new UsbVolume("G:\\", "", "4"), new UsbVolume("g:\\", "", "5")]));
    }
}
