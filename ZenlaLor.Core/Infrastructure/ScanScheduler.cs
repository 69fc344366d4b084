using System.Threading.Channels;
using ZenlaLor.Core;
using ZenlaLor.Scanning;

namespace ZenlaLor.Infrastructure;

/// <summary>
/// The USB drive watcher: on start and on each device change it lists the removable drives and
/// hands the view model the attached ones and those new since the last look.
/// </summary>
public sealed class ScanScheduler : IAsyncDisposable
{
    private readonly NewVolumeDetector detector = new();
    private readonly Channel<(IReadOnlyList<UsbVolume> Attached, IReadOnlyList<UsbVolume> Added)> changes = Channel.CreateUnbounded<(IReadOnlyList<UsbVolume>, IReadOnlyList<UsbVolume>)>();
    private readonly object sync = new();
    private Task refresh = Task.CompletedTask;

    /// <summary>One item a look, in order; the first (at start) adds nothing, as drives present then are not new.</summary>
    public ChannelReader<(IReadOnlyList<UsbVolume> Attached, IReadOnlyList<UsbVolume> Added)> Changes => changes.Reader;

    /// <summary>Start: the first look records the drives already attached.</summary>
    public void Start() => Refresh();

    /// <summary>A device changed: looks again, off the caller's thread, one look after another.</summary>
    public void Refresh()
    {
        lock (sync)
            refresh = refresh.ContinueWith(_ =>
            {
                var attached = Volumes();
                changes.Writer.TryWrite((attached, detector.GetNewVolumes(attached)));
            }, TaskScheduler.Default);
    }

    /// <summary>True while the request's drive is attached, ready and still the same volume.</summary>
    public bool IsAttached(ScanRequest request) =>
        Volumes().Any(volume => string.Equals(volume.Root, request.Path, StringComparison.OrdinalIgnoreCase) && volume.Identity == request.VolumeIdentity);

    public async ValueTask DisposeAsync()
    {
        Task last;
        lock (sync) last = refresh;
        await last;
        changes.Writer.TryComplete();
    }

    /// <summary>Removable drives that are ready; the identity tells apart two drives at one root.</summary>
    private static List<UsbVolume> Volumes()
    {
        var volumes = new List<UsbVolume>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType == DriveType.Removable && drive.IsReady)
                    volumes.Add(new UsbVolume(drive.RootDirectory.FullName, drive.VolumeLabel, $"{drive.DriveFormat}:{drive.TotalSize}:{drive.VolumeLabel}"));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return volumes;
    }
}
