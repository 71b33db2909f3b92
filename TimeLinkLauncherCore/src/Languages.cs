namespace TimeLinkLauncher.Core;

/// <summary>
/// The supported languages, by locale code and English name.
/// </summary>
public static class Languages
{
    /// <summary>Every supported code with its English name.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> All =
    [
        ("en-US", "English (US)"),
        ("en-GB", "English (UK)"),
        ("fr", "French (France)"),
        ("fr-CA", "French (Canada)"),
        ("de", "German"),
        ("it", "Italian"),
        ("es", "Spanish (Spain)"),
        ("es-419", "Spanish (Latin America)"),
        ("pt-BR", "Portuguese (Brazil)"),
        ("nl", "Dutch"),
        ("pl", "Polish"),
        ("ru", "Russian"),
        ("ja", "Japanese"),
        ("ko", "Korean"),
        ("zh-Hans", "Chinese (Simplified)"),
        ("zh-Hant", "Chinese (Traditional)"),
    ];

    /// <summary>
    /// The supported code a stored or typed value names — the exact code ignoring case first,
    /// then the first code of its base language (<c>de-AT</c> names German, <c>en-AU</c> English (US)).
    /// Null when the value names no supported language.
    /// </summary>
    public static string? Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }
        code = code.Trim();
        foreach (var (c, _) in All)
        {
            if (string.Equals(c, code, StringComparison.OrdinalIgnoreCase))
            {
                return c;
            }
        }
        // Both '-' and '_' split the value, so "de_AT" and "de-AT" both resolve to "de". "es-MX"
        // has no exact entry and resolves to "es", Spain.
        var baseLanguage = code.Split('-', '_')[0];
        foreach (var (c, _) in All)
        {
            if (string.Equals(c.Split('-')[0], baseLanguage, StringComparison.OrdinalIgnoreCase))
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>The English name of a supported code — unknown codes read as English (US).</summary>
    public static string NameOf(string? code) => All.FirstOrDefault(l => l.Code == Normalize(code)).Name ?? "English (US)";
}
