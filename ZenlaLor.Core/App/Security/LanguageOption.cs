namespace App.Security;

/// <summary>言語の選択肢（言語コードと表示名）。</summary>
public sealed record LanguageOption(string Id, string Name);
