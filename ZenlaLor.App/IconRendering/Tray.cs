using AppData;

namespace IconRendering;

/// <summary>Commands the tray's windows send to the shell.</summary>
public static class Tray
{
    public static class Command
    {
        /// <summary>The page a finished USB scan opens: the scan page with its threats.</summary>
        public static string Open => StringKeys.S();
    }
}
