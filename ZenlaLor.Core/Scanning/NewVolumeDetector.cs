using ZenlaLor.Core;

namespace ZenlaLor.Scanning;

public sealed class NewVolumeDetector
{
    private Dictionary<string, UsbVolume> Previous = new(StringComparer.OrdinalIgnoreCase);
    private bool Started;

    /// <summary>
    /// The first call only records a baseline and returns nothing, so drives present at start are
    /// not reported.
    /// </summary>
    public IReadOnlyList<UsbVolume> GetNewVolumes(IEnumerable<UsbVolume> Current)
    {
        // Throws on two volumes whose Root differs only by case.
        var Map = Current.ToDictionary(Item => Item.Root, StringComparer.OrdinalIgnoreCase);
        // A drive counts as new when its Root is unseen or its Identity changed, covering a swap
        // at the same letter.
        List<UsbVolume> Changed = Started ? Map.Values.Where(Item => !Previous.TryGetValue(Item.Root, out var Old) || Old.Identity != Item.Identity).ToList() : [];
        Started = true;
        Previous = Map;
        return Changed;
    }
}
