// Stand-in addresses: the project's web pages are not known, so these use the example domain the
// settings window's privacy link uses.
namespace ZenlaLor.Model;

/// <summary>The web pages the about window opens.</summary>
public static class Links
{
    public const string BaseUrl = "https://zenlalor.example/";
    public const string RepositoryUrl = BaseUrl + "source";
    public const string LicenseUrl = BaseUrl + "license";
}
