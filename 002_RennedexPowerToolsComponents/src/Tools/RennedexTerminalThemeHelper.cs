/*
 * Maps a RennedexTerminalTheme value to the settings a terminal view needs: an xterm.js color
 * theme, cursor style, font family and size, a pixel-font flag, a CSS class name and a string of
 * CSS custom properties. Every method is a stateless switch expression on the same enum, so they
 * can be called in any order and each call builds its result fresh. Every method has a discard arm
 * that produces the Mate look or a shared default. That arm also catches any enum value without
 * its own arm, including numeric casts that name no member. Adding a theme therefore means adding
 * an arm to each method that should differ from that default.
 */
namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Helper class for generating xterm.js themes from RennedexTerminalTheme
/// </summary>
public static class RennedexTerminalThemeHelper
{
    /// <summary>
    /// Gets the xterm.js theme object for the specified theme
    /// </summary>
    public static Dictionary<string, string> GetXtermTheme(RennedexTerminalTheme theme)
    {
        // Returns a new dictionary on every call, so a caller can change it without affecting
        // later calls. Each arm uses the same 22 camelCase keys: six xterm.js ITheme fields
        // (background, foreground, cursor, cursorAccent, selection colors) plus the 8 normal and 8
        // bright ANSI colors. In every arm cursorAccent equals background, so a character under a
        // block cursor is drawn in the background color. Selection backgrounds are rgba strings
        // with an alpha between 0.25 and 0.35, so selected text stays visible through the
        // highlight. In the Commodore64 arm all 16 ANSI keys hold one value, so colored program
        // output shows in a single color.
        return theme switch
        {
            RennedexTerminalTheme.Dark => new Dictionary<string, string>
            {
                ["background"] = "#1e1e2e",
                ["foreground"] = "#cdd6f4",
                ["cursor"] = "#f5e0dc",
                ["cursorAccent"] = "#1e1e2e",
                ["selectionBackground"] = "rgba(137, 180, 250, 0.3)",
                ["selectionForeground"] = "#cdd6f4",
                ["black"] = "#45475a",
                ["red"] = "#f38ba8",
                ["green"] = "#a6e3a1",
                ["yellow"] = "#f9e2af",
                ["blue"] = "#89b4fa",
                ["magenta"] = "#f5c2e7",
                ["cyan"] = "#94e2d5",
                ["white"] = "#bac2de",
                ["brightBlack"] = "#585b70",
                ["brightRed"] = "#f38ba8",
                ["brightGreen"] = "#a6e3a1",
                ["brightYellow"] = "#f9e2af",
                ["brightBlue"] = "#89b4fa",
                ["brightMagenta"] = "#f5c2e7",
                ["brightCyan"] = "#94e2d5",
                ["brightWhite"] = "#a6adc8"
            },
            RennedexTerminalTheme.Light => new Dictionary<string, string>
            {
                ["background"] = "#ffffff",
                ["foreground"] = "#212529",
                ["cursor"] = "#212529",
                ["cursorAccent"] = "#ffffff",
                ["selectionBackground"] = "rgba(37, 99, 235, 0.25)",
                ["selectionForeground"] = "#212529",
                ["black"] = "#212529",
                ["red"] = "#dc3545",
                ["green"] = "#198754",
                ["yellow"] = "#fd7e14",
                ["blue"] = "#2563eb",
                ["magenta"] = "#6f42c1",
                ["cyan"] = "#0dcaf0",
                ["white"] = "#dee2e6",
                ["brightBlack"] = "#6c757d",
                ["brightRed"] = "#dc3545",
                ["brightGreen"] = "#198754",
                ["brightYellow"] = "#fd7e14",
                ["brightBlue"] = "#2563eb",
                ["brightMagenta"] = "#6f42c1",
                ["brightCyan"] = "#0dcaf0",
                ["brightWhite"] = "#f8f9fa"
            },
            RennedexTerminalTheme.AmigaWorkbench13 => new Dictionary<string, string>
            {
                ["background"] = "#0055aa",
                ["foreground"] = "#ffffff",
                ["cursor"] = "#ff8800",
                ["cursorAccent"] = "#0055aa",
                ["selectionBackground"] = "rgba(255, 136, 0, 0.3)",
                ["selectionForeground"] = "#ffffff",
                ["black"] = "#000000",
                ["red"] = "#ff8800",
                ["green"] = "#ffffff",
                ["yellow"] = "#ff8800",
                ["blue"] = "#ffffff",
                ["magenta"] = "#ff8800",
                ["cyan"] = "#ffffff",
                ["white"] = "#ffffff",
                ["brightBlack"] = "#000000",
                ["brightRed"] = "#ff8800",
                ["brightGreen"] = "#ffffff",
                ["brightYellow"] = "#ff8800",
                ["brightBlue"] = "#ffffff",
                ["brightMagenta"] = "#ff8800",
                ["brightCyan"] = "#ffffff",
                ["brightWhite"] = "#ffffff"
            },
            RennedexTerminalTheme.AmigaWorkbench31 => new Dictionary<string, string>
            {
                ["background"] = "#aaaaaa",
                ["foreground"] = "#000000",
                ["cursor"] = "#000000",
                ["cursorAccent"] = "#aaaaaa",
                ["selectionBackground"] = "rgba(102, 136, 187, 0.35)",
                ["selectionForeground"] = "#000000",
                ["black"] = "#000000",
                ["red"] = "#000000",
                ["green"] = "#000000",
                ["yellow"] = "#6688bb",
                ["blue"] = "#6688bb",
                ["magenta"] = "#000000",
                ["cyan"] = "#6688bb",
                ["white"] = "#ffffff",
                ["brightBlack"] = "#000000",
                ["brightRed"] = "#000000",
                ["brightGreen"] = "#000000",
                ["brightYellow"] = "#6688bb",
                ["brightBlue"] = "#6688bb",
                ["brightMagenta"] = "#000000",
                ["brightCyan"] = "#6688bb",
                ["brightWhite"] = "#ffffff"
            },
            RennedexTerminalTheme.MsDos => new Dictionary<string, string>
            {
                ["background"] = "#000000",
                ["foreground"] = "#aaaaaa",
                ["cursor"] = "#aaaaaa",
                ["cursorAccent"] = "#000000",
                ["selectionBackground"] = "rgba(170, 170, 170, 0.3)",
                ["selectionForeground"] = "#ffffff",
                ["black"] = "#000000",
                ["red"] = "#aa0000",
                ["green"] = "#00aa00",
                ["yellow"] = "#aa5500",
                ["blue"] = "#0000aa",
                ["magenta"] = "#aa00aa",
                ["cyan"] = "#00aaaa",
                ["white"] = "#aaaaaa",
                ["brightBlack"] = "#555555",
                ["brightRed"] = "#ff5555",
                ["brightGreen"] = "#55ff55",
                ["brightYellow"] = "#ffff55",
                ["brightBlue"] = "#5555ff",
                ["brightMagenta"] = "#ff55ff",
                ["brightCyan"] = "#55ffff",
                ["brightWhite"] = "#ffffff"
            },
            RennedexTerminalTheme.Commodore64 => new Dictionary<string, string>
            {
                ["background"] = "#4040e0",
                ["foreground"] = "#7878ff",
                ["cursor"] = "#7878ff",
                ["cursorAccent"] = "#4040e0",
                ["selectionBackground"] = "rgba(120, 120, 255, 0.35)",
                ["selectionForeground"] = "#7878ff",
                ["black"] = "#7878ff",
                ["red"] = "#7878ff",
                ["green"] = "#7878ff",
                ["yellow"] = "#7878ff",
                ["blue"] = "#7878ff",
                ["magenta"] = "#7878ff",
                ["cyan"] = "#7878ff",
                ["white"] = "#7878ff",
                ["brightBlack"] = "#7878ff",
                ["brightRed"] = "#7878ff",
                ["brightGreen"] = "#7878ff",
                ["brightYellow"] = "#7878ff",
                ["brightBlue"] = "#7878ff",
                ["brightMagenta"] = "#7878ff",
                ["brightCyan"] = "#7878ff",
                ["brightWhite"] = "#7878ff"
            },
            RennedexTerminalTheme.Nord => new Dictionary<string, string>
            {
                ["background"] = "#2e3440",
                ["foreground"] = "#d8dee9",
                ["cursor"] = "#d8dee9",
                ["cursorAccent"] = "#2e3440",
                ["selectionBackground"] = "rgba(136, 192, 208, 0.3)",
                ["selectionForeground"] = "#eceff4",
                ["black"] = "#3b4252",
                ["red"] = "#bf616a",
                ["green"] = "#a3be8c",
                ["yellow"] = "#ebcb8b",
                ["blue"] = "#81a1c1",
                ["magenta"] = "#b48ead",
                ["cyan"] = "#88c0d0",
                ["white"] = "#e5e9f0",
                ["brightBlack"] = "#4c566a",
                ["brightRed"] = "#bf616a",
                ["brightGreen"] = "#a3be8c",
                ["brightYellow"] = "#ebcb8b",
                ["brightBlue"] = "#81a1c1",
                ["brightMagenta"] = "#b48ead",
                ["brightCyan"] = "#8fbcbb",
                ["brightWhite"] = "#eceff4"
            },
            _ => new Dictionary<string, string> // Mate theme
            {
                ["background"] = "#2e3436",
                ["foreground"] = "#d3d7cf",
                ["cursor"] = "#d3d7cf",
                ["cursorAccent"] = "#2e3436",
                ["selectionBackground"] = "rgba(136, 138, 133, 0.35)",
                ["selectionForeground"] = "#ffffff",
                ["black"] = "#2e3436",
                ["red"] = "#cc0000",
                ["green"] = "#4e9a06",
                ["yellow"] = "#c4a000",
                ["blue"] = "#3465a4",
                ["magenta"] = "#75507b",
                ["cyan"] = "#06989a",
                ["white"] = "#d3d7cf",
                ["brightBlack"] = "#555753",
                ["brightRed"] = "#ef2929",
                ["brightGreen"] = "#8ae234",
                ["brightYellow"] = "#fce94f",
                ["brightBlue"] = "#729fcf",
                ["brightMagenta"] = "#ad7fa8",
                ["brightCyan"] = "#34e2e2",
                ["brightWhite"] = "#eeeeec"
            }
        };
    }

    /// <summary>
    /// Gets the cursor style for the theme
    /// </summary>
    public static string GetCursorStyle(RennedexTerminalTheme theme)
    {
        // Returns an xterm.js cursorStyle string. Only the two Amiga themes get "underline". The
        // Commodore64 arm gives "block", the same as the default arm, so removing it would not
        // change the result. Every other theme, including Dark, Light, Nord and Mate, falls
        // through to "block".
        return theme switch
        {
            RennedexTerminalTheme.AmigaWorkbench13 => "underline",
            RennedexTerminalTheme.AmigaWorkbench31 => "underline",
            RennedexTerminalTheme.Commodore64 => "block",
            _ => "block"
        };
    }

    /// <summary>
    /// Gets the font family for the theme
    /// </summary>
    public static string? GetFontFamily(RennedexTerminalTheme theme)
    {
        // Each non-null value is a complete CSS font-family list with the names already in double
        // quotes. It can be passed to the terminal options as is. Each list puts a theme-specific
        // face first, then Courier New and generic monospace, so the terminal still gets a
        // fixed-width font if the first face is not loaded. For example, MsDos yields "IBM VGA
        // 8x16", "Courier New", monospace. Dark, Light, Nord, Mate and any other value return
        // null, so callers must handle null and not pass it on as a font name.
        return theme switch
        {
            RennedexTerminalTheme.AmigaWorkbench13 => "\"VT323\", \"Courier New\", monospace",
            RennedexTerminalTheme.AmigaWorkbench31 => "\"Courier New\", \"Courier\", monospace",
            RennedexTerminalTheme.MsDos => "\"IBM VGA 8x16\", \"Courier New\", monospace",
            RennedexTerminalTheme.Commodore64 => "\"Sixtyfour\", \"Courier New\", monospace",
            _ => null // Use default from settings
        };
    }

    /// <summary>
    /// Gets the font size for the theme
    /// </summary>
    public static int GetFontSize(RennedexTerminalTheme theme)
    {
        // The value is a font size in the units the terminal's fontSize option uses.
        // AmigaWorkbench13 and Commodore64 get 16. Every other theme gets 14, including MsDos and
        // AmigaWorkbench31, even though those two have their own font families from GetFontFamily.
        return theme switch
        {
            RennedexTerminalTheme.AmigaWorkbench13 => 16,
            RennedexTerminalTheme.AmigaWorkbench31 => 14,
            RennedexTerminalTheme.Commodore64 => 16,
            _ => 14 // Default
        };
    }

    /// <summary>
    /// Checks if theme uses pixel fonts
    /// </summary>
    public static bool IsPixelFont(RennedexTerminalTheme theme)
    {
        // True only for AmigaWorkbench13, MsDos and Commodore64. AmigaWorkbench31 has a custom
        // font family but still returns false here. Any code that uses this flag must be kept in
        // step with GetFontFamily and GetCssVariables when a theme is added or changed, since the
        // three methods express related font choices separately.
        return theme switch
        {
            RennedexTerminalTheme.AmigaWorkbench13 => true,
            RennedexTerminalTheme.MsDos => true,
            RennedexTerminalTheme.Commodore64 => true,
            _ => false
        };
    }

    /// <summary>
    /// Gets the CSS class name for the theme
    /// </summary>
    public static string GetThemeClass(RennedexTerminalTheme theme)
    {
        // Every class is "rennedex-terminal-theme-" followed by a short suffix, for example
        // Commodore64 gives "rennedex-terminal-theme-c64". Stylesheets select on these exact
        // strings, so renaming a suffix requires the matching CSS rule to change too. Unknown
        // values get the mate class, which matches the Mate defaults returned by GetXtermTheme and
        // GetCssVariables.
        return theme switch
        {
            RennedexTerminalTheme.Dark => "rennedex-terminal-theme-dark",
            RennedexTerminalTheme.Light => "rennedex-terminal-theme-light",
            RennedexTerminalTheme.AmigaWorkbench13 => "rennedex-terminal-theme-amiga13",
            RennedexTerminalTheme.AmigaWorkbench31 => "rennedex-terminal-theme-amiga31",
            RennedexTerminalTheme.MsDos => "rennedex-terminal-theme-msdos",
            RennedexTerminalTheme.Commodore64 => "rennedex-terminal-theme-c64",
            RennedexTerminalTheme.Nord => "rennedex-terminal-theme-nord",
            _ => "rennedex-terminal-theme-mate"
        };
    }

    /// <summary>
    /// Gets CSS variables for the theme (for non-xterm UI elements)
    /// </summary>
    public static string GetCssVariables(RennedexTerminalTheme theme)
    {
        // Returns one string of semicolon-separated CSS custom property declarations, ready to use
        // as an inline style value. Each arm sets the same nine --isa-term-* properties, and
        // AmigaWorkbench13 and Commodore64 add a tenth, --isa-term-pixel-font:1. In every arm
        // --isa-term-bg equals the background that GetXtermTheme gives the same theme, for example
        // #4040e0 for Commodore64, so the tab bar and border area sit on the terminal canvas
        // color. Change both together to keep them matched. The order of the arms here differs
        // from the other methods, but this has no effect because each arm matches a distinct
        // constant.
        return theme switch
        {
            RennedexTerminalTheme.AmigaWorkbench13 =>
                "--isa-term-bg:#0055aa; --isa-term-border:#003d7a; --isa-term-tabbar-bg:#003d7a; --isa-term-accent:#ff8800; --isa-term-tab-text:#aaccff; --isa-term-tab-hover-bg:#004488; --isa-term-tab-hover-text:#ffffff; --isa-term-tab-close-hover:#ff4444; --isa-term-tab-new-hover:#ff8800; --isa-term-pixel-font:1;",
            
            RennedexTerminalTheme.AmigaWorkbench31 =>
                "--isa-term-bg:#aaaaaa; --isa-term-border:#888888; --isa-term-tabbar-bg:#999999; --isa-term-accent:#6688bb; --isa-term-tab-text:#333333; --isa-term-tab-hover-bg:#bbbbbb; --isa-term-tab-hover-text:#000000; --isa-term-tab-close-hover:#cc3333; --isa-term-tab-new-hover:#6688bb;",
            
            RennedexTerminalTheme.MsDos =>
                "--isa-term-bg:#000000; --isa-term-border:#333333; --isa-term-tabbar-bg:#0000aa; --isa-term-accent:#aaaaaa; --isa-term-tab-text:#666666; --isa-term-tab-hover-bg:#000088; --isa-term-tab-hover-text:#aaaaaa; --isa-term-tab-close-hover:#ff4444; --isa-term-tab-new-hover:#aaaaaa;",
            
            RennedexTerminalTheme.Commodore64 =>
                "--isa-term-bg:#4040e0; --isa-term-border:#7878ff; --isa-term-tabbar-bg:#3030b0; --isa-term-accent:#7878ff; --isa-term-tab-text:#7878ff; --isa-term-tab-hover-bg:#5050c0; --isa-term-tab-hover-text:#ffffff; --isa-term-tab-close-hover:#ff7777; --isa-term-tab-new-hover:#7878ff; --isa-term-pixel-font:1;",
            
            RennedexTerminalTheme.Dark =>
                "--isa-term-bg:#1e1e2e; --isa-term-border:#313244; --isa-term-tabbar-bg:#181825; --isa-term-accent:#a6e3a1; --isa-term-tab-text:#a6adc8; --isa-term-tab-hover-bg:#313244; --isa-term-tab-hover-text:#cdd6f4; --isa-term-tab-close-hover:#f38ba8; --isa-term-tab-new-hover:#a6e3a1;",
            
            RennedexTerminalTheme.Light =>
                "--isa-term-bg:#ffffff; --isa-term-border:#dee2e6; --isa-term-tabbar-bg:#f1f3f5; --isa-term-accent:#198754; --isa-term-tab-text:#6c757d; --isa-term-tab-hover-bg:#e9ecef; --isa-term-tab-hover-text:#212529; --isa-term-tab-close-hover:#dc3545; --isa-term-tab-new-hover:#198754;",
            
            RennedexTerminalTheme.Nord =>
                "--isa-term-bg:#2e3440; --isa-term-border:#3b4252; --isa-term-tabbar-bg:#272c36; --isa-term-accent:#88c0d0; --isa-term-tab-text:#d8dee9; --isa-term-tab-hover-bg:#3b4252; --isa-term-tab-hover-text:#eceff4; --isa-term-tab-close-hover:#bf616a; --isa-term-tab-new-hover:#88c0d0;",
            
            _ =>
                "--isa-term-bg:#2e3436; --isa-term-border:#555753; --isa-term-tabbar-bg:#1c1f20; --isa-term-accent:#8ae234; --isa-term-tab-text:#888a85; --isa-term-tab-hover-bg:#3c3f41; --isa-term-tab-hover-text:#d3d7cf; --isa-term-tab-close-hover:#ef2929; --isa-term-tab-new-hover:#8ae234;"
        };
    }
}
