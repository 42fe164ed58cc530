namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// Full shows flag, name and code; Compact shows the flag only.
/// </summary>
public enum RennedexLanguageDisplayMode
{
    Full,
    Compact
}

/// <summary>
/// A culture the library is translated for, with the flag the language picker shows.
/// </summary>
public sealed class RennedexCulture
{
    public RennedexCulture(string code, string name, string flagSvg)
    {
        Code = code;
        Name = name;
        FlagSvg = flagSvg;
    }

    public string Code { get; }
    public string Name { get; }
    public string FlagSvg { get; }

    private static readonly RennedexCulture[] Supported =
    [
        new("en-US", "English (US)",
            "<svg viewBox=\"0 0 24 16\"><rect width=\"24\" height=\"16\" fill=\"#fff\"/><path d=\"M0 0h24v1.23H0zm0 2.46h24v1.23H0zm0 2.46h24v1.23H0zm0 2.46h24v1.23H0zm0 2.46h24v1.23H0zm0 2.46h24v1.23H0zm0 2.46h24v1.23H0z\" fill=\"#b22234\"/><rect width=\"10\" height=\"8.6\" fill=\"#3c3b6e\"/></svg>"),
        new("en-GB", "English (UK)",
            "<svg viewBox=\"0 0 24 16\"><rect width=\"24\" height=\"16\" fill=\"#012169\"/><path d=\"M0 0l24 16M24 0L0 16\" stroke=\"#fff\" stroke-width=\"3\"/><path d=\"M0 0l24 16M24 0L0 16\" stroke=\"#c8102e\" stroke-width=\"1\"/><path d=\"M12 0v16M0 8h24\" stroke=\"#fff\" stroke-width=\"5\"/><path d=\"M12 0v16M0 8h24\" stroke=\"#c8102e\" stroke-width=\"3\"/></svg>"),
        new("tr-TR", "Türkçe",
            "<svg viewBox=\"0 0 24 16\"><rect width=\"24\" height=\"16\" fill=\"#e30a17\"/><circle cx=\"9\" cy=\"8\" r=\"4\" fill=\"#fff\"/><circle cx=\"10\" cy=\"8\" r=\"3.2\" fill=\"#e30a17\"/><path d=\"M12.6 8l2.9-.95-1.8 2.45V6.5l1.8 2.45z\" fill=\"#fff\"/></svg>"),
        new("hr-HR", "Hrvatski",
            "<svg viewBox=\"0 0 24 16\"><rect width=\"24\" height=\"16\" fill=\"#171796\"/><rect width=\"24\" height=\"10.67\" fill=\"#fff\"/><rect width=\"24\" height=\"5.33\" fill=\"#f00\"/><path d=\"M9.5 4.5h5v4.2a2.5 2.5 0 0 1-5 0z\" fill=\"#fff\" stroke=\"#f00\" stroke-width=\".4\"/><path d=\"M9.5 4.5h1.25v1.25H9.5zm2.5 0h1.25v1.25H12zm-1.25 1.25H12V7h-1.25zm2.5 0h1.25V7h-1.25zM9.5 7h1.25v1.25H9.5zM12 7h1.25v1.25H12z\" fill=\"#f00\"/></svg>"),
    ];

    /// <summary>A new list of the supported cultures, in display order.</summary>
    public static List<RennedexCulture> GetSupportedCultures() => [.. Supported];

    /// <summary>True when <paramref name="code"/> is exactly one of the supported culture codes.</summary>
    public static bool IsSupported(string code) => Supported.Any(c => c.Code == code);

    /// <summary>
    /// Maps a browser language such as "tr", "en-us" or "hr-BA" to a supported culture code:
    /// an exact (case-insensitive) match first, then the first culture of the same language.
    /// Null when nothing matches.
    /// </summary>
    public static string? MapToSupported(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        var exact = Supported.FirstOrDefault(c => c.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
            return exact.Code;

        var language = code.Split('-', '_')[0];
        return Supported.FirstOrDefault(c => c.Code.Split('-')[0].Equals(language, StringComparison.OrdinalIgnoreCase))?.Code;
    }
}
