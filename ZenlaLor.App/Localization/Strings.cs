using AppData;

namespace ZenlaLor.App.Localization;

/// <summary>
/// The USB toast's texts, catalog keys, tones and views. Each is the value the view model already
/// uses for the same thing: the tones and views it produces, the keys it looks up, and the texts of
/// the shield states, looked up in the current language.
/// </summary>
public static class Strings
{
    public static string ToastScan => Localizer.Current[StringKeys.ac()];
    public static string BuiltInFindings => Localizer.Current[StringKeys.fg()];
    public static string Attention => Localizer.Current[StringKeys.v()];
    public static string Clean => Localizer.Current[StringKeys.fh()];

    public static string Danger => StringKeys.X();
    public static string Warn => StringKeys.DE();
    public static string Ok => StringKeys.Bz();

    /// <summary>The scan view once every threat of the last scan has been decided.</summary>
    public static string ScanViewResult => StringKeys.Dd();

    public static string ScanFailed => StringKeys.aw();
    public static string ScanCancelled => StringKeys.aX();
    public static string ClipboardReady => StringKeys.cp();
    public static string ItemsExaminedFormat => StringKeys.Fp();
    public static string FilesPrefix => StringKeys.FS();
    public static string CountSeparator => StringKeys.CN();
}
