namespace Rennedex.PowerTools.Components.Common;

/// <summary>
/// Where components load web-font stylesheets from. <c>css2?family=…</c> is appended to
/// <see cref="BaseUrl"/>; a host points it at its own font service.
/// </summary>
public static class RennedexWebFonts
{
    public static string BaseUrl { get; set; } = "https://fonts.googleapis.com/";
}
