using System.Text.Json;
using App.Security;
using ZenlaLor.Core;

namespace ZenlaLor.Infrastructure;

/// <summary>Settings and scan history as JSON files in the data root, each replaced whole on save.</summary>
public sealed class DataStore(string root)
{
    public string Root { get; } = root;

    private string SettingsPath => Path.Combine(Root, "settings.json");

    private string HistoryPath => Path.Combine(Root, "history.json");

    /// <summary>The saved settings, or the defaults when none are saved.</summary>
    public AppSettings LoadSettings() => File.Exists(SettingsPath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(SettingsPath)) ?? new() : new();

    public void SaveSettings(AppSettings settings) => Write(SettingsPath, settings);

    /// <summary>The saved history, newest first.</summary>
    public IEnumerable<ScanSummary> LoadHistory() => File.Exists(HistoryPath)
        ? (JsonSerializer.Deserialize<List<ScanSummary>>(File.ReadAllBytes(HistoryPath)) ?? []).OrderByDescending(summary => summary.Started).ToList()
        : [];

    public void SaveHistory(List<ScanSummary> history) => Write(HistoryPath, history);

    private void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Root);
        PathAcl.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(value));
    }
}
