using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using IconRendering;

namespace ZenlaLor.App.Characters;

/// <summary>
/// Plays a sprite sheet's clips frame by frame at the sheet's rate, one <see cref="AnimationStep"/>
/// after the other, and raises <see cref="CueReached"/> when a frame carries a sound cue. The sheet
/// is scaled to fit and stands on the ground line, <see cref="GroundMargin"/> sheet pixels above
/// the bottom edge.
/// </summary>
public sealed class CharacterView : FrameworkElement
{
    private readonly DispatcherTimer timer = new(DispatcherPriority.Render);
    // Decoded frames by offset; a locked or empty frame is kept as null and draws nothing.
    private readonly Dictionary<long, ImageSource?> frames = new();
    private SpriteSheet? pack;
    private AnimationStep[] steps = [];
    private int step, frame, played;
    private FrameRegion shown;
    private ImageSource? image;

    public CharacterView()
    {
        ClipToBounds = true;
        timer.Tick += (_, _) => Advance();
        Unloaded += (_, _) => Stop();
    }

    public SpriteSheet? Pack
    {
        get => pack;
        set
        {
            if (pack == value) return;
            Stop();
            pack = value;
            frames.Clear();
            image = null;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    public double GroundMargin { get; set; }

    /// <summary>The clip of the running step, or of the last step once the sequence has finished.</summary>
    public string? CurrentClip { get; private set; }

    /// <summary>Raised when the last step of a sequence has played its count.</summary>
    public event Action? Finished;

    public event Action<Cue>? CueReached;

    /// <summary>Plays one clip, a looping clip until replaced and any other once; a clip already running carries on.</summary>
    public void PlayClip(string clip) => PlayContinuing([new AnimationStep(clip, pack != null && pack.Clips.TryGetValue(clip, out Clip? found) && !found.Loop ? 1 : 0)]);

    /// <summary>Starts the steps from their first frame.</summary>
    public void Play(params AnimationStep[] steps)
    {
        this.steps = steps;
        step = frame = played = 0;
        CurrentClip = steps.Length > 0 ? steps[0].Clip : null;
        if (pack == null || steps.Length == 0) { timer.Stop(); return; }
        // The first frame comes with the first tick, so Finished is never raised inside this call.
        timer.Interval = TimeSpan.FromSeconds(1d / pack.Fps);
        timer.Start();
    }

    /// <summary>
    /// Plays the steps; when the first one repeats the clip that is running, that clip carries on
    /// from its current frame instead of starting over.
    /// </summary>
    public void PlayContinuing(AnimationStep[] steps)
    {
        if (!timer.IsEnabled || steps.Length == 0 || steps[0].Clip != CurrentClip) { Play(steps); return; }
        this.steps = steps;
        step = played = 0;
    }

    /// <summary>Stops the animation; the frame shown stays.</summary>
    public void Stop()
    {
        timer.Stop();
        steps = [];
        CurrentClip = null;
    }

    private void Advance()
    {
        // Steps whose clip the sheet lacks are passed over.
        while (step < steps.Length && !pack!.Clips.ContainsKey(steps[step].Clip)) step++;
        if (step >= steps.Length) { End(); return; }
        Clip clip = pack!.Clips[steps[step].Clip];
        CurrentClip = clip.Name;
        Show(clip.Frames[frame]);
        foreach (Cue cue in clip.Cues)
            if (cue.Frame == frame) CueReached?.Invoke(cue);
        if (++frame < clip.Frames.Length) return;
        frame = 0;
        // A count of 0 repeats the clip until other steps replace it.
        if (steps[step].Count == 0 || ++played < steps[step].Count) return;
        played = 0;
        if (++step >= steps.Length) End();
    }

    private void End()
    {
        timer.Stop();
        Finished?.Invoke();
    }

    private void Show(FrameRegion region)
    {
        if (!frames.TryGetValue(region.Offset, out ImageSource? source))
        {
            byte[] bytes = pack!.ReadFrame(region);
            if (bytes.Length > 0)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(bytes);
                bitmap.EndInit();
                bitmap.Freeze();
                source = bitmap;
            }
            frames[region.Offset] = source;
        }
        shown = region;
        image = source;
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size available) => pack == null
        ? new Size()
        : new Size(Math.Min(available.Width, pack.Width), Math.Min(available.Height, pack.Ground + GroundMargin));

    protected override void OnRender(DrawingContext context)
    {
        if (pack == null || image == null || ActualWidth <= 0 || ActualHeight <= 0) return;
        double scale = Math.Min(ActualWidth / pack.Width, ActualHeight / (pack.Ground + GroundMargin));
        double left = (ActualWidth - pack.Width * scale) / 2;
        double top = ActualHeight - (pack.Ground + GroundMargin) * scale;
        context.DrawImage(image, new Rect(left + shown.Left * scale, top + shown.Top * scale, shown.Width * scale, shown.Height * scale));
    }
}
