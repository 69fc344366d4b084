/*
 * Holds text catalogs, one per supported language, loaded from embedded JSON resources when an
 * instance is built. SetLanguage chooses the active catalog, sets the thread cultures, and raises
 * change notifications so bound views read the indexer again. A lookup tries the active catalog,
 * then the default catalog, then returns the key. Culture, FormatUnixTime and TranslateFormat
 * format output with the culture that matches the chosen code.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Localization;

namespace App.Security;

/// <summary>
/// 埋め込みリソースの文言カタログを読み込み、現在の言語で引く。
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    /// <summary>
    /// Maps each language code to its key-to-text map. It is filled once in the constructor and not
    /// changed afterwards.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> catalogs = [];
    /// <summary>
    /// Starts at the default code, the same code used as the lookup fallback.
    /// </summary>
    private string language = LiteralStrings.GetString125();

    /// <summary>
    /// Shared instance. The constructor stays public, so any other instance holds its own catalogs
    /// and language.
    /// </summary>
    public static Localizer Current { get; } = new();

    /// <summary>
    /// Lists the same seven codes, in the same order, as the constructor's array. A code listed
    /// here without a catalog makes SetLanguage fall back to the default.
    /// </summary>
    public static IReadOnlyList<LanguageOption> Languages { get; } = [
        new(LiteralStrings.GetString125(), LiteralStrings.GetString134()),
        new(LiteralStrings.GetString126(), LiteralStrings.GetString135()),
        new(LiteralStrings.GetString122(), LiteralStrings.GetString136()),
        new(LiteralStrings.GetString127(), LiteralStrings.GetString137()),
        new(LiteralStrings.GetString128(), LiteralStrings.GetString138()),
        new(LiteralStrings.GetString129(), LiteralStrings.GetString139()),
        new(LiteralStrings.GetString101(), LiteralStrings.GetString140()),
    ];

    public event PropertyChangedEventHandler? PropertyChanged;

    public Localizer()
    {
        // Each code needs an embedded resource named prefix plus code plus suffix. If a resource
        // is missing, construction fails with an exception instead of producing an empty catalog.
        string[] codes = [LiteralStrings.GetString125(), LiteralStrings.GetString126(), LiteralStrings.GetString122(),
            LiteralStrings.GetString127(), LiteralStrings.GetString128(), LiteralStrings.GetString129(), LiteralStrings.GetString101()];
        foreach (string code in codes)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(LiteralStrings.GetString130() + code + LiteralStrings.GetString131())!;
            // Each resource must be a flat JSON object with string values.
            catalogs[code] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        }
    }

    /// <summary>未知の言語コードは既定の言語へ落とす。</summary>
    public void SetLanguage(string code)
    {
        // A code with no catalog is replaced by the default code before anything else changes.
        // This keeps language always naming a loaded catalog.
        if (!catalogs.ContainsKey(code))
            code = LiteralStrings.GetString125();

        language = code;
        // One code is mapped to a different culture name before lookup, the same mapping Culture
        // uses. Setting both CurrentCulture and CurrentUICulture makes later formatting on this
        // thread follow the choice.
        CultureInfo culture = CultureInfo.GetCultureInfo(code == LiteralStrings.GetString122() ? LiteralStrings.GetString123() : code);
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;

        // Raises two notifications with fixed property names so bound views read those properties
        // again. Handlers run synchronously on the caller's thread.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(LiteralStrings.GetString132()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(LiteralStrings.GetString133()));
    }

    /// <summary>
    /// Tries the active catalog, then the default catalog, then returns the key itself. For
    /// example, a key missing from both, such as "Foo", returns "Foo".
    /// </summary>
    public string this[string key] => catalogs[language].GetValueOrDefault(key, catalogs[LiteralStrings.GetString125()].GetValueOrDefault(key, key));

    public string Language => language;
    /// <summary>
    /// Computed again on each read, using the same special-case mapping as SetLanguage.
    /// </summary>
    public CultureInfo Culture => CultureInfo.GetCultureInfo(language == LiteralStrings.GetString122() ? LiteralStrings.GetString123() : language);

    /// <summary>
    /// Converts seconds since the Unix epoch to the machine's local time zone, then formats them
    /// with a fixed pattern in the language's culture. Values outside the DateTimeOffset range
    /// throw.
    /// </summary>
    public string FormatUnixTime(long seconds)
        => DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString(LiteralStrings.GetString124(), Culture);

    /// <summary>
    /// The looked-up text, which may be the key itself, is used as the format string. A placeholder
    /// index beyond the supplied arguments raises FormatException.
    /// </summary>
    public string TranslateFormat(string key, params object[] args)
        => string.Format(Culture, this[key], args);
}
