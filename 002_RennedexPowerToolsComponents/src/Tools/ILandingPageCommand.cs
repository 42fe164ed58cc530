using System.Text.Json;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Command interface for landing page document operations.
/// Implements the Command pattern for undo/redo support.
/// </summary>
public interface ILandingPageCommand
{
    /// <summary>
    /// Shown as-is whenever DescriptionKey is null, so it has to read correctly on its own.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Translation key for the description. When non-null, the
    /// history panel and paint-overlay calls (UndoRedoStack.UndoHistory)
    /// run the key through Translations.Resolve() against the user's
    /// active language at render time. When null, Description is
    /// displayed verbatim (legacy behaviour preserved for commands that
    /// haven't been migrated).
    /// </summary>
    string? DescriptionKey => null;

    /// <summary>
    /// Argument bag for DescriptionKey. Commands encode
    /// sub-component type names with the "comp:" prefix and field
    /// labels with the "field:" prefix so the resolver can look up the
    /// nested translation per the section-manifest pipeline. Plain
    /// strings pass through unchanged. Empty array when DescriptionKey
    /// is null.
    /// </summary>
    string[] DescriptionArgs => Array.Empty<string>();

    /// <summary>
    /// Redo calls Execute again after Undo, so Execute must be repeatable, and Undo must exactly
    /// reverse it.
    /// </summary>
    void Execute(LandingPageDocument doc);
    void Undo(LandingPageDocument doc);
}
