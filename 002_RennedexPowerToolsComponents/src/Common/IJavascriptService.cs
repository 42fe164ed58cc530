using Microsoft.AspNetCore.Components;

namespace Rennedex.PowerTools.Services.Interfaces;

/// <summary>Browser measurements the components need from C#; AddBlazorPowerTools registers the library's implementation.</summary>
public interface IJavascriptService
{
    /// <summary>Grows the element's font while its text still fits, up to maxFontSize; returns the size in px (0 when there is no element).</summary>
    Task<int> TextAutoScaleUp(ElementReference element, string? key, int maxFontSize, bool fill);

    /// <summary>Shrinks the element's font while its text overflows, down to minFontSize; returns the size in px (0 when there is no element).</summary>
    Task<int> TextAutoScaleDown(ElementReference element, string? key, int minFontSize, bool fill);

    /// <summary>The browser window's inner size in CSS pixels.</summary>
    Task<BrowserDimensions> GetBrowserDimensions();
}

public record BrowserDimensions(int Width, int Height);
