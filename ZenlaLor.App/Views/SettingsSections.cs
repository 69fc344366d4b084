namespace ZenlaLor.App.Views;

/// <summary>
/// The settings window's sections; any other name, such as the default "Protection", opens the
/// first one. Network is the proxy section the shell asks for as "Proxy".
/// </summary>
public static class SettingsSections
{
    public const string Behavior = "Behavior";
    public const string Updates = "Updates";
    public const string ClosingProtection = "ClosingProtection";
    public const string Network = "Proxy";
    public const string About = "About";
    public const string Advanced = "Advanced";
}
