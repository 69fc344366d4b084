using System.Text;
using System.Text.Json;
using Localization;
using Microsoft.Win32.SafeHandles;

namespace App.Security;

/// <summary>
///     One frame's rectangle on the sheet and where its image bytes sit, relative to the start of
///     the data area that follows the metadata.
/// </summary>
public readonly record struct FrameRegion(int Left, int Top, int Width, int Height, long Offset, int Length);

/// <summary>A sound played when a clip reaches <see cref="Frame" />.</summary>
public readonly record struct Cue(int Frame, string Sound, double Volume);

/// <summary>A named animation: its frames in play order and its sound cues.</summary>
public sealed record Clip(string Name, bool Loop, FrameRegion[] Frames, Cue[] Cues);

/// <summary>
///     A packaged sprite sheet opened for random access. The metadata is read and validated once;
///     frame bytes are only read and decrypted through <see cref="ReadFrame" />.
/// </summary>
public sealed class SpriteSheet : IDisposable {
    /// <summary>Upper bound for the metadata block.</summary>
    private const int MaxMetadataLength = 8 << 20;

    /// <summary>Upper bound for a single frame.</summary>
    private const int MaxFrameLength = 4 << 20;

    private readonly SafeFileHandle _handle;

    /// <summary>Position of the data area, right after the metadata.</summary>
    private readonly long _dataStart;

    /// <summary>Length of the file past the package header.</summary>
    private readonly long _length;

    /// <summary>Size of the package header that precedes everything else.</summary>
    private readonly int _baseOffset;

    private readonly byte[]? _fileKey;
    private readonly byte[]? _salt;

    /// <summary>Offsets of frames that belong to the preview clips; <c>null</c> when the sheet is not tiered.</summary>
    private readonly HashSet<long>? _previewOffsets;

    private byte[]? _subkeySource;
    private byte[]? _subkey;

    /// <summary>Key that unlocks the frames outside the preview clips of a tiered sheet.</summary>
    public static byte[]? ProKey { get; set; }

    /// <summary>Clips whose frames stay readable without <see cref="ProKey" />.</summary>
    public static readonly string[] PreviewClips = [LiteralStrings.GetString116(), LiteralStrings.GetString117()];

    public bool Tiered => _previewOffsets != null;

    public string Id { get; }

    public int Fps { get; }

    public int Width { get; }

    public int Height { get; }

    public int Ground { get; }

    public double Scale { get; }

    public IReadOnlyDictionary<string, Clip> Clips { get; }

    public SpriteSheet(string path) {
        _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
        try {
            _length = RandomAccess.GetLength(_handle);
            Span<byte> header = stackalloc byte[16];
            // A packaged file starts with a 16-byte header whose last 8 bytes are the salt. All
            // later positions count from the end of that header, so the length is reduced to
            // match.
            if (RandomAccess.Read(_handle, header, 0) == 16 && PackageCrypto.IsPackageHeader(header)) {
                _salt = header[8..].ToArray();
                _fileKey = PackageCrypto.DeriveMasterKey(_salt);
                _baseOffset = 16;
                _length -= _baseOffset;
            }

            // Only a pro header makes the sheet tiered. Any other packaged sheet leaves every
            // frame readable.
            bool isPro = PackageCrypto.IsProPackageHeader(header);
            // Files without the package header are rejected, so _fileKey and _salt are set
            // whenever construction succeeds.
            if (_fileKey == null) {
                throw new InvalidDataException(LiteralStrings.GetString98());
            }

            var preamble = new byte[12];
            if (_length < 12) {
                throw new InvalidDataException(LiteralStrings.GetString98());
            }

            // ReadAt removes the file layer, so the preamble is compared in plain form.
            ReadAt(preamble, 0);
            if (Encoding.ASCII.GetString(preamble, 0, 8) != LiteralStrings.GetString99()) {
                throw new InvalidDataException(LiteralStrings.GetString98());
            }

            // The length is read in the machine's native byte order.
            int metadataLength = BitConverter.ToInt32(preamble, 8);
            // 12L widens the sum to long before the comparison.
            if (metadataLength <= 0 || metadataLength > MaxMetadataLength || 12L + metadataLength > _length) {
                throw new InvalidDataException(LiteralStrings.GetString100());
            }

            var metadata = new byte[metadataLength];
            ReadAt(metadata, 12);
            // Example: 1000 bytes of metadata put the data area at 1012 past the header, which is
            // byte 1028 of the file.
            _dataStart = 12L + metadataLength;

            using JsonDocument document = JsonDocument.Parse(metadata);
            JsonElement root = document.RootElement;
            Id = root.GetProperty(LiteralStrings.GetString101()).GetString() ?? LiteralStrings.GetString39();
            Fps = root.GetProperty(LiteralStrings.GetString102()).GetInt32();
            Width = root.GetProperty(LiteralStrings.GetString103()).GetInt32();
            Height = root.GetProperty(LiteralStrings.GetString104()).GetInt32();
            Ground = root.GetProperty(LiteralStrings.GetString105()).GetInt32();
            Scale = root.GetProperty(LiteralStrings.GetString106()).GetDouble();
            if (Fps is < 1 or > 120 || Width is < 1 or > 4096 || Height is < 1 or > 4096 || Scale is < 0.25 or > 8) {
                throw new InvalidDataException(LiteralStrings.GetString107());
            }

            var clips = new Dictionary<string, Clip>(StringComparer.Ordinal);
            foreach (JsonElement clip in root.GetProperty(LiteralStrings.GetString108()).EnumerateArray()) {
                var frames = new List<FrameRegion>();
                foreach (JsonElement f in clip.GetProperty(LiteralStrings.GetString109()).EnumerateArray()) {
                    // Each frame is a six-element array: left, top, width, height, offset, length.
                    var frame = new FrameRegion(f[0].GetInt32(), f[1].GetInt32(), f[2].GetInt32(), f[3].GetInt32(), f[4].GetInt64(), f[5].GetInt32());
                    // Every frame must lie wholly inside the file, so ReadFrame cannot run past
                    // the end.
                    if (frame.Width < 0 || frame.Height < 0 || frame.Length < 0 || frame.Length > MaxFrameLength || frame.Offset < 0 ||
                        _dataStart + frame.Offset + frame.Length > _length) {
                        throw new InvalidDataException(LiteralStrings.GetString110());
                    }

                    frames.Add(frame);
                }

                if (frames.Count == 0) {
                    throw new InvalidDataException(LiteralStrings.GetString111());
                }

                string name = clip.GetProperty(LiteralStrings.GetString112()).GetString() ?? LiteralStrings.GetString39();
                var cues = new List<Cue>();
                if (clip.TryGetProperty(LiteralStrings.GetString113(), out JsonElement cueArray)) {
                    foreach (JsonElement c in cueArray.EnumerateArray()) {
                        var cue = new Cue(c[0].GetInt32(), c[1].GetString() ?? LiteralStrings.GetString39(), c[2].GetDouble());
                        // The cue frame indexes this clip's frames. The sound must be 1–32
                        // characters of [a-z0-9_]. The volume must be in 0..1.
                        if (cue.Frame < 0 || cue.Frame >= frames.Count || cue.Sound.Length is > 32 or 0 || !cue.Sound.All(IsIdentifierChar) ||
                            cue.Volume is < 0 or > 1) {
                            throw new InvalidDataException(LiteralStrings.GetString114());
                        }

                        cues.Add(cue);
                    }
                }

                // If a name repeats, the later clip replaces the earlier one.
                clips[name] = new Clip(name, clip.GetProperty(LiteralStrings.GetString115()).GetBoolean(), frames.ToArray(), cues.ToArray());
            }

            Clips = clips;
            if (isPro) {
                // Preview frames are matched by offset alone. A frame in another clip that shares
                // an offset with a preview frame is also readable without the key. Preview names
                // missing from the sheet are skipped.
                _previewOffsets = new HashSet<long>(PreviewClips.Where(clips.ContainsKey).SelectMany(n => clips[n].Frames).Select(f => f.Offset));
            }
        } catch {
            _handle.Dispose();
            throw;
        }
    }

    /// <summary>
    ///     Reads and decrypts one frame. Returns an empty array for an empty frame, for a locked frame
    ///     when no <see cref="ProKey" /> is set, and when the unlocked bytes are not a PNG image.
    /// </summary>
    public byte[] ReadFrame(FrameRegion region) {
        // A zero width yields an empty result even when the frame has bytes.
        if (region.Length == 0 || region.Width == 0) {
            return [];
        }

        var buffer = new byte[region.Length];
        ReadAt(buffer, _dataStart + region.Offset);
        if (_previewOffsets == null || _previewOffsets.Contains(region.Offset)) {
            return buffer;
        }

        byte[]? key = ProKey;
        if (key == null) {
            return [];
        }

        // The cached subkey is tied to the key array by reference. Assigning a new array to ProKey
        // causes a fresh derivation.
        byte[]? subkey = _subkey;
        if (_subkeySource != key) {
            subkey = PackageCrypto.DeriveSubkey(key, _salt);
            _subkey = subkey;
            _subkeySource = key;
        }

        // The premium layer uses the same keystream position as the file layer, measured past the
        // header.
        PackageCrypto.XorKeystream(subkey!, _salt, buffer, _dataStart + region.Offset);
        // This checks the first four bytes of the PNG signature. A wrong key gives bytes that fail
        // it, so the caller gets an empty result.
        if (buffer.Length < 4 || buffer[0] != 137 || buffer[1] != 80 || buffer[2] != 78 || buffer[3] != 71) {
            return [];
        }

        return buffer;
    }

    /// <summary>
    ///     Absolute byte ranges of the non-empty frames outside the preview clips, one per distinct
    ///     offset.
    /// </summary>
    public IReadOnlyList<(long, int)> GetFrameRanges() {
        // Positions count from the end of the package header, like those passed to ReadAt. Frames
        // that share an offset are listed once.
        HashSet<long> preview = PreviewClips.Where(Clips.ContainsKey).SelectMany(n => Clips[n].Frames).Select(f => f.Offset).ToHashSet();
        return [
            .. Clips.Values.SelectMany(c => c.Frames)
                .Where(f => f.Length > 0 && !preview.Contains(f.Offset))
                .DistinctBy(f => f.Offset)
                .Select(f => (_dataStart + f.Offset, f.Length))
        ];
    }

    /// <summary>Fills <paramref name="buffer" /> from <paramref name="position" /> past the package header and removes the file layer.</summary>
    private void ReadAt(byte[] buffer, long position) {
        var read = 0;
        // RandomAccess.Read may return fewer bytes than asked, so reading repeats until the buffer
        // is full.
        while (read < buffer.Length) {
            int n = RandomAccess.Read(_handle, buffer.AsSpan(read), _baseOffset + position + read);
            if (n <= 0) {
                throw new EndOfStreamException();
            }

            read += n;
        }

        if (_fileKey != null) {
            // The keystream is positioned at the read position, so any range can be decrypted on
            // its own.
            PackageCrypto.XorKeystream(_fileKey, _salt, buffer, position);
        }
    }

    private static bool IsIdentifierChar(char c) {
        return c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_';
    }

    public void Dispose() {
        _handle.Dispose();
    }
}
