/*
 * Reports volumes that appeared or changed since the previous poll, keyed by root path without
 * regard to case.
 */
using ZenlaLor.Core;

namespace ZenlaLor.Scanning;

public sealed class NewVolumeDetector
{
    private Dictionary<string, UsbVolume> previous = new(StringComparer.OrdinalIgnoreCase);
    private bool started;

    public IReadOnlyList<UsbVolume> GetNewVolumes(IEnumerable<UsbVolume> current)
    {
        var map = current.ToDictionary(volume => volume.Root, StringComparer.OrdinalIgnoreCase);
        // The first call only records a baseline and returns nothing. A volume counts as new when
        // its root is unseen or its Identity differs, while removed volumes are never reported.
        List<UsbVolume> changed = started ? map.Values.Where(volume => !previous.TryGetValue(volume.Root, out var old) || old.Identity != volume.Identity).ToList() : [];
        started = true;
        previous = map;
        return changed;
    }
}
