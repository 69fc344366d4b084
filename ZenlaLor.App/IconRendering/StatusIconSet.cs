/*
 * Draws every tray status icon once, up front, from one logo bitmap: the constructor renders the
 * static states and two 24-frame animations through Render, which paints on a transparent ARGB
 * bitmap, converts it to an owned Icon and records it. DrawLogo, Ring, Arrow and Badge are layered
 * drawing steps passed to Render as delegates, all scaled from Size. Icons handed out stay usable
 * only until Dispose releases them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using ZenlaLor.App.Views;

namespace IconRendering;

/// <summary>
/// Renders the tray icon set: the app logo for the safe state, the logo with
/// an amber or red badge for warning and threat, and animated frames for
/// scanning (rotating ring) and updating (ring plus bobbing arrow).
/// </summary>
internal sealed class StatusIconSet : IDisposable
{
    /// <summary>
    /// At 15 degrees of ring travel per frame, 24 frames make one full turn and one full sine
    /// period of the arrow bob; at 55 ms each, a cycle lasts 1.32 s.
    /// </summary>
    public const int Frames = 24;
    public static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(55);

    private static readonly Color Blue = Color.FromArgb(79, 163, 247);
    private static readonly Color Green = Color.FromArgb(60, 199, 122);
    private static readonly Color Red = Color.FromArgb(229, 83, 58);
    private static readonly Color Amber = Color.FromArgb(229, 166, 35);

    private readonly List<Icon> generated = new();

    public StatusIconSet(int size)
    {
        // Sizes below 16 are raised to 16, so a request of 0 still yields 16-pixel icons.
        Size = Math.Max(16, size);
        // The logo is disposed when the constructor returns, so all drawing must finish here.
        using var logo = LoadLogo();

        Safe = Render(g => DrawLogo(g, logo, 1f));
        Warning = Render(g => { DrawLogo(g, logo, 1f); Badge(g, Amber, bang: true); });
        Threat = Render(g => { DrawLogo(g, logo, 1f); Badge(g, Red, bang: true); });

        // ToArray forces every frame to render now; a lazy sequence would draw the logo after it
        // was disposed.
        Scan = Enumerable.Range(0, Frames).Select(i => Render(g =>
        {
            DrawLogo(g, logo, 0.7f);
            Ring(g, Blue, i);
        })).ToArray();

        Update = Enumerable.Range(0, Frames).Select(i => Render(g =>
        {
            DrawLogo(g, logo, 0.7f);
            Ring(g, Green, i);
            Arrow(g, Green, i);
        })).ToArray();
    }

    public int Size { get; }

    public Icon Safe { get; }
    public Icon Warning { get; }
    public Icon Threat { get; }
    public Icon[] Scan { get; }
    public Icon[] Update { get; }

    /// <summary>Writes a grid preview (states plus animation samples).</summary>
    public static void SavePreviewImage(string path)
    {
        int[] sizes = { 16, 20, 24, 32, 48 };
        // Eight 56-pixel columns, one per entry in icons, and one row per size, plus an 8-pixel
        // margin: 456 by 288 pixels.
        using var sheet = new Bitmap(56 * 8 + 8, sizes.Length * 56 + 8);
        using var graphics = Graphics.FromImage(sheet);
        graphics.Clear(Color.FromArgb(32, 32, 36));
        for (int row = 0; row < sizes.Length; row++)
        {
            // Each row builds its own set, disposed at the end of the iteration after its icons
            // are copied onto the sheet.
            using var set = new StatusIconSet(sizes[row]);
            var icons = new[]
            {
                set.Safe, set.Warning, set.Threat,
                set.Scan[0], set.Scan[6], set.Scan[12],
                set.Update[0], set.Update[8],
            };
            for (int col = 0; col < icons.Length; col++)
            {
                using var frame = icons[col].ToBitmap();
                graphics.DrawImage(frame, 8 + col * 56, 8 + row * 56, sizes[row], sizes[row]);
            }
        }

        sheet.Save(path, ImageFormat.Png);
    }

    private Icon Render(Action<Graphics> draw)
    {
        using var bitmap = new Bitmap(Size, Size, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.Clear(Color.Transparent);
            draw(graphics);
        }

        // GetHicon yields an unmanaged handle that the finally block destroys whether or not
        // cloning succeeds.
        nint handle = bitmap.GetHicon();
        try
        {
            // Own a copy: destroying the handle alone leaves an Icon that throws
            // when sized or drawn, which WPF and GDI+ call internally.
            var copy = (Icon)Icon.FromHandle(handle).Clone();
            generated.Add(copy);
            return copy;
        }
        finally { DestroyIcon(handle); }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    /// <summary>Draws the logo centered, scaled to the given share of the icon.</summary>
    private void DrawLogo(Graphics graphics, Bitmap logo, float amount)
    {
        // With amount 0.7 and Size 32, the logo is 22.4 pixels wide and inset 4.8 on each side.
        float side = Size * amount;
        float inset = (Size - side) / 2f;
        graphics.DrawImage(logo, inset, inset, side, side);
    }

    /// <summary>
    /// A faint full circle with a comet tail of short arcs whose head advances
    /// 15 degrees per frame.
    /// </summary>
    private void Ring(Graphics graphics, Color accent, int frame)
    {
        // The stroke scales with the icon but never drops below 1.6 pixels: 1.84 at 16, 3.68 at
        // 32. Insetting by half the stroke plus 0.4 keeps it inside the bitmap.
        float thickness = Math.Max(1.6f, Size * 0.115f);
        float inset = thickness / 2f + 0.4f;
        var bounds = new RectangleF(inset, inset, Size - 2f * inset, Size - 2f * inset);
        using (var track = new Pen(Color.FromArgb(55, accent), thickness))
            graphics.DrawEllipse(track, bounds);

        // GDI+ angles run clockwise from three o'clock, so -90 puts the head at twelve o'clock on
        // frame 0.
        float head = frame * 15f - 90f;
        for (int segment = 0; segment < Frames; segment++)
        {
            // Alpha rises along the tail on a 1.7 power curve: segment 0 gets about 1, segment 11
            // about 78, the head segment 255.
            int alpha = (int)(255d * Math.Pow((segment + 1) / (double)Frames, 1.7));
            using var pen = new Pen(Color.FromArgb(alpha, accent), thickness)
            {
                StartCap = LineCap.Flat,
                EndCap = segment == Frames - 1 ? LineCap.Round : LineCap.Flat,
            };
            // Segments start 5 degrees apart but sweep 6.2, so neighbours overlap without seams;
            // together they span 120 degrees ending 1.2 past the head, which alone gets a round
            // cap.
            graphics.DrawArc(pen, bounds, head - 120f + segment * 5f, 6.2f);
        }
    }

    /// <summary>A white downward arrow with a dark outline that bobs up and down.</summary>
    private void Arrow(Graphics graphics, Color color, int frame)
    {
        // Offset of up to 4% of Size: at Size 32 the arrow moves 1.28 pixels either way, lowest at
        // frame 6 since y grows downward.
        float bob = (float)Math.Sin(frame / (double)Frames * Math.PI * 2d) * Size * 0.04f;
        float width = Math.Max(1.4f, Size * 0.09f);
        float x = Size / 2f;
        float top = Size * 0.3f + bob;
        float bottom = Size * 0.66f + bob;
        float head = Size * 0.15f;

        using var outline = new Pen(Color.FromArgb(200, 18, 20, 48), width + 2f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        using var stroke = new Pen(Color.White, width)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        // The outline pen, 2 pixels wider, is drawn first so the white stroke lands on top and
        // leaves a 1-pixel dark edge.
        foreach (var pen in new[] { outline, stroke })
        {
            graphics.DrawLine(pen, x, top, x, bottom);
            graphics.DrawLines(pen, new[]
            {
                new PointF(x - head, bottom - head),
                new PointF(x, bottom),
                new PointF(x + head, bottom - head),
            });
        }
    }

    /// <summary>A colored disc in the lower right corner, optionally with an exclamation mark.</summary>
    private void Badge(Graphics graphics, Color color, bool bang)
    {
        float diameter = Size * 0.52f;
        float x = Size - diameter - 0.2f;
        float y = Size - diameter - 0.2f;
        // The dark rim is filled 1 pixel larger on every side before the colored disc, so it shows
        // as a border.
        using (var rim = new SolidBrush(Color.FromArgb(18, 20, 48)))
            graphics.FillEllipse(rim, x - 1f, y - 1f, diameter + 2f, diameter + 2f);
        using (var fill = new SolidBrush(color))
            graphics.FillEllipse(fill, x, y, diameter, diameter);
        if (!bang) return;

        // The bar runs from 24% to 56% of the disc's height and the dot sits at 70%, both sized by
        // a stroke of at least 1.3 pixels.
        float stroke = Math.Max(1.3f, diameter * 0.17f);
        float center = x + diameter / 2f;
        using var pen = new Pen(Color.White, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        graphics.DrawLine(pen, center, y + diameter * 0.24f, center, y + diameter * 0.56f);
        using var dot = new SolidBrush(Color.White);
        graphics.FillEllipse(dot, center - stroke / 2f, y + diameter * 0.7f, stroke, stroke);
    }

    private static Bitmap LoadLogo()
    {
        // Take the largest frame of the icon resource and hand it to GDI+ as PNG.
        using var stream = System.Windows.Application.GetResourceStream(
            new Uri(AppAssets.BunnyIcon)).Stream;
        var decoder = new IconBitmapDecoder(stream,
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var best = decoder.Frames.OrderByDescending(f => f.PixelWidth).First();

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(best));
        using var memory = new MemoryStream();
        encoder.Save(memory);
        memory.Position = 0;
        using var decoded = new Bitmap(memory);
        // A GDI+ bitmap loaded from a stream needs that stream while it lives, so it is copied
        // before the memory stream is disposed.
        return new Bitmap(decoded);
    }

    public void Dispose()
    {
        foreach (var icon in generated)
            icon.Dispose();
        // Clearing the list makes a second Dispose do nothing.
        generated.Clear();
    }
}
