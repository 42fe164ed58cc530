/*
 * Undoable edits to a landing page document, each a command whose Execute applies a change and
 * whose Undo reverses it against the same document. Add, remove and reorder commands work on
 * doc.Sections or on one section's SubComponents found by Id, while field and image-settings
 * commands look up their target on every call. Theme, CSS, background, property and whole-document
 * commands swap stored old and new values. Remove commands record the position inside Execute, so
 * Undo must follow its matching Execute. LpCompositeCommand runs its children in order and undoes
 * them in reverse, so several steps share one history entry.
 */
using System.Text.Json;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Command: add a new section to the landing page.
/// </summary>
public class LpAddSectionCommand : ILandingPageCommand
{
    /// <summary>
    /// Execute inserts this exact object and Undo removes it with List.Remove, which drops only the
    /// first match.
    /// </summary>
    private readonly LandingPageSection _section;
    private readonly int _insertIndex;

    public string Description => $"Add {_section.SectionType} section";
    public string? DescriptionKey => "LandingPage_Hist_AddSection";
    public string[] DescriptionArgs => new[] { $"comp:{_section.SectionType}" };

    public LpAddSectionCommand(LandingPageSection section, int insertIndex)
    {
        _section = section;
        _insertIndex = insertIndex;
    }

    public void Execute(LandingPageDocument doc)
    {
        // Count itself is a valid position for List.Insert, hence <= rather than <. Any other
        // value appends: with 3 sections, an index of 3 or 5 adds at the end, and -1 also appends.
        if (_insertIndex >= 0 && _insertIndex <= doc.Sections.Count)
            doc.Sections.Insert(_insertIndex, _section);
        else
            doc.Sections.Add(_section);
    }

    public void Undo(LandingPageDocument doc)
    {
        // If the section is no longer in the list, List.Remove returns false and nothing changes.
        doc.Sections.Remove(_section);
    }
}

/// <summary>
/// Command: remove a section from the landing page.
/// </summary>
public class LpRemoveSectionCommand : ILandingPageCommand
{
    private readonly LandingPageSection _section;
    /// <summary>
    /// Set by Execute rather than the constructor. IndexOf gives -1 when the section wasn't in the
    /// list, and that makes Undo append.
    /// </summary>
    private int _originalIndex;

    public string Description => $"Remove {_section.Label}";
    public string? DescriptionKey => "LandingPage_Hist_RemoveSection";
    /// <summary>
    /// Falls back to the section type when the label is null or empty, so the history entry never
    /// names a blank item.
    /// </summary>
    public string[] DescriptionArgs => new[] { $"comp:{(string.IsNullOrEmpty(_section.Label) ? _section.SectionType.ToString() : _section.Label)}" };

    public LpRemoveSectionCommand(LandingPageSection section)
    {
        _section = section;
    }

    public void Execute(LandingPageDocument doc)
    {
        _originalIndex = doc.Sections.IndexOf(_section);
        doc.Sections.Remove(_section);
    }

    public void Undo(LandingPageDocument doc)
    {
        // The stored index is checked again because the list may have shrunk since Execute. An
        // out-of-range index appends instead of throwing.
        if (_originalIndex >= 0 && _originalIndex <= doc.Sections.Count)
            doc.Sections.Insert(_originalIndex, _section);
        else
            doc.Sections.Add(_section);
    }
}

/// <summary>
/// Command: reorder a section (move up or down).
/// </summary>
public class LpReorderSectionCommand : ILandingPageCommand
{
    /// <summary>
    /// Both indexes are fixed at creation and reused on every Execute and Undo, so they only mean
    /// the same move while the list is in the arrangement they were taken from.
    /// </summary>
    private readonly int _fromIndex;
    private readonly int _toIndex;
    private readonly string _label;

    public string Description => $"Move {_label}";
    public string? DescriptionKey => "LandingPage_Hist_MoveSection";
    public string[] DescriptionArgs => new[] { $"comp:{_label}" };

    public LpReorderSectionCommand(int fromIndex, int toIndex, string label)
    {
        _fromIndex = fromIndex;
        _toIndex = toIndex;
        _label = label;
    }

    public void Execute(LandingPageDocument doc)
    {
        MoveItem(doc, _fromIndex, _toIndex);
    }

    public void Undo(LandingPageDocument doc)
    {
        // Swapping the arguments reverses the move because MoveItem removes before inserting. With
        // A,B,C, moving 0→2 gives B,C,A, and moving 2→0 restores A,B,C.
        MoveItem(doc, _toIndex, _fromIndex);
    }

    private static void MoveItem(LandingPageDocument doc, int from, int to)
    {
        // An out-of-range source turns the move into a silent no-op.
        if (from < 0 || from >= doc.Sections.Count) return;
        var item = doc.Sections[from];
        doc.Sections.RemoveAt(from);
        // The target is clamped against the list after the removal. With four sections, a target
        // of 9 becomes 3, the last slot.
        var clampedTo = Math.Clamp(to, 0, doc.Sections.Count);
        doc.Sections.Insert(clampedTo, item);
        // Rewrites every section's Order to its new list position, so Order and list order agree
        // after each move.
        for (int i = 0; i < doc.Sections.Count; i++)
            doc.Sections[i].Order = i;
    }
}

/// <summary>
/// Command: add a sub-component to a section.
/// </summary>
public class LpAddSubComponentCommand : ILandingPageCommand
{
    /// <summary>
    /// The section is looked up by Id on every call rather than held as an object.
    /// </summary>
    private readonly string _sectionId;
    private readonly LandingPageSubComponent _subComponent;

    public string Description => $"Add {_subComponent.SubComponentType}";
    public string? DescriptionKey => "LandingPage_Hist_AddSubComponent";
    public string[] DescriptionArgs => new[] { $"comp:{_subComponent.SubComponentType}" };

    public LpAddSubComponentCommand(string sectionId, LandingPageSubComponent subComponent)
    {
        _sectionId = sectionId;
        _subComponent = subComponent;
    }

    public void Execute(LandingPageDocument doc)
    {
        var section = doc.Sections.FirstOrDefault(s => s.Id == _sectionId);
        // If no section has that Id, nothing happens. Otherwise the sub-component is appended at
        // the end.
        section?.SubComponents.Add(_subComponent);
    }

    public void Undo(LandingPageDocument doc)
    {
        var section = doc.Sections.FirstOrDefault(s => s.Id == _sectionId);
        section?.SubComponents.Remove(_subComponent);
    }
}

/// <summary>
/// Command: remove a sub-component from a section.
/// </summary>
public class LpRemoveSubComponentCommand : ILandingPageCommand
{
    private readonly string _sectionId;
    private readonly LandingPageSubComponent _subComponent;
    /// <summary>
    /// Captured in Execute. It is -1 when the sub-component was absent and stays 0 if the section
    /// was not found.
    /// </summary>
    private int _originalIndex;

    public string Description => $"Remove {_subComponent.Label}";
    public string? DescriptionKey => "LandingPage_Hist_RemoveSubComponent";
    public string[] DescriptionArgs => new[] { $"comp:{(string.IsNullOrEmpty(_subComponent.Label) ? _subComponent.SubComponentType : _subComponent.Label)}" };

    public LpRemoveSubComponentCommand(string sectionId, LandingPageSubComponent subComponent)
    {
        _sectionId = sectionId;
        _subComponent = subComponent;
    }

    public void Execute(LandingPageDocument doc)
    {
        var section = doc.Sections.FirstOrDefault(s => s.Id == _sectionId);
        if (section != null)
        {
            _originalIndex = section.SubComponents.IndexOf(_subComponent);
            section.SubComponents.Remove(_subComponent);
        }
    }

    public void Undo(LandingPageDocument doc)
    {
        var section = doc.Sections.FirstOrDefault(s => s.Id == _sectionId);
        if (section != null)
        {
            // Same bounds rule as section removal. An index outside 0 through Count appends the
            // sub-component.
            if (_originalIndex >= 0 && _originalIndex <= section.SubComponents.Count)
                section.SubComponents.Insert(_originalIndex, _subComponent);
            else
                section.SubComponents.Add(_subComponent);
        }
    }
}

/// <summary>
/// Command: reorder a sub-component within its parent section.
/// </summary>
public class LpReorderSubComponentCommand : ILandingPageCommand
{
    private readonly string _sectionId;
    private readonly int _fromIndex;
    private readonly int _toIndex;
    private readonly string _label;

    public string Description => $"Reorder {_label}";
    public string? DescriptionKey => "LandingPage_Hist_ReorderSubComponent";
    public string[] DescriptionArgs => new[] { $"comp:{_label}" };

    public LpReorderSubComponentCommand(string sectionId, int fromIndex, int toIndex, string label)
    {
        _sectionId = sectionId;
        _fromIndex = fromIndex;
        _toIndex = toIndex;
        _label = label;
    }

    public void Execute(LandingPageDocument doc)
    {
        MoveItem(doc, _fromIndex, _toIndex);
    }

    public void Undo(LandingPageDocument doc)
    {
        MoveItem(doc, _toIndex, _fromIndex);
    }

    private void MoveItem(LandingPageDocument doc, int from, int to)
    {
        var section = doc.Sections.FirstOrDefault(s => s.Id == _sectionId);
        // A missing section or an out-of-range source makes this a no-op. Otherwise it repeats the
        // section-level move inside one section's SubComponents, including the Order renumbering.
        if (section == null || from < 0 || from >= section.SubComponents.Count) return;
        var item = section.SubComponents[from];
        section.SubComponents.RemoveAt(from);
        var clampedTo = Math.Clamp(to, 0, section.SubComponents.Count);
        section.SubComponents.Insert(clampedTo, item);
        for (int i = 0; i < section.SubComponents.Count; i++)
            section.SubComponents[i].Order = i;
    }
}

/// <summary>
/// Command: change a field value on a section or sub-component.
/// </summary>
public class LpChangeFieldValueCommand : ILandingPageCommand
{
    /// <summary>
    /// May be the Id of a section or of a sub-component. FindField checks both.
    /// </summary>
    private readonly string _entityId;
    private readonly string _fieldKey;
    private readonly string _oldValue;
    /// <summary>
    /// Writable through NewValue, so the value the next Execute applies can change after creation
    /// while _oldValue stays fixed for Undo.
    /// </summary>
    private string _newValue;
    private readonly string _fieldLabel;

    public string Description => $"Edit {_fieldLabel}";
    public string? DescriptionKey => "LandingPage_Hist_EditField";
    /// <summary>
    /// Key and label travel as one argument under the field: prefix, joined by '|'.
    /// </summary>
    public string[] DescriptionArgs => new[] { $"field:{_fieldKey}|{_fieldLabel}" };

    public string EntityId => _entityId;
    public string FieldKey => _fieldKey;
    public string NewValue
    {
        get => _newValue;
        set => _newValue = value;
    }

    public LpChangeFieldValueCommand(string entityId, string fieldKey, string fieldLabel,
        string oldValue, string newValue)
    {
        _entityId = entityId;
        _fieldKey = fieldKey;
        _fieldLabel = fieldLabel;
        _oldValue = oldValue;
        _newValue = newValue;
    }

    public void Execute(LandingPageDocument doc)
    {
        var field = FindField(doc);
        if (field != null) field.Value = _newValue;
    }

    public void Undo(LandingPageDocument doc)
    {
        var field = FindField(doc);
        if (field != null) field.Value = _oldValue;
    }

    /// <summary>
    /// Walks sections in order and returns at the first Id match, checking each section before its
    /// own sub-components. A matching entity without that key, or an unknown id, yields null, and
    /// Execute and Undo then change nothing.
    /// </summary>
    private LandingPageField? FindField(LandingPageDocument doc)
    {
        // Check sections
        foreach (var section in doc.Sections)
        {
            if (section.Id == _entityId)
                return section.Fields.FirstOrDefault(f => f.Key == _fieldKey);

            // Check sub-components
            foreach (var sub in section.SubComponents)
            {
                if (sub.Id == _entityId)
                    return sub.Fields.FirstOrDefault(f => f.Key == _fieldKey);
            }
        }
        return null;
    }
}

/// <summary>
/// Generic command: change a scalar property (bool, string, object) via delegate.
/// </summary>
public class LpChangePropertyCommand<T> : ILandingPageCommand
{
    private readonly string _propertyName;
    private readonly T _oldValue;
    private T _newValue;
    /// <summary>
    /// The setter reaches the property through its own closure, so Execute and Undo never touch the
    /// doc argument.
    /// </summary>
    private readonly Action<T> _setter;
    private readonly Func<T> _getter;

    public string Description => $"Change {_propertyName}";
    public string? DescriptionKey => "LandingPage_Hist_ChangeProperty";
    /// <summary>
    /// The property name goes out as-is, with no comp: or field: prefix, so the resolver receives
    /// it as a plain string.
    /// </summary>
    public string[] DescriptionArgs => new[] { _propertyName };

    public string PropertyName => _propertyName;
    public T NewValue
    {
        get => _newValue;
        set => _newValue = value;
    }

    public LpChangePropertyCommand(string propertyName, T oldValue, T newValue,
        Func<T> getter, Action<T> setter)
    {
        _propertyName = propertyName;
        _oldValue = oldValue;
        _newValue = newValue;
        _getter = getter;
        _setter = setter;
    }

    public void Execute(LandingPageDocument doc) => _setter(_newValue);
    public void Undo(LandingPageDocument doc) => _setter(_oldValue);
}

/// <summary>
/// Command: change global CSS.
/// </summary>
public class LpChangeGlobalCssCommand : ILandingPageCommand
{
    private readonly string _oldCss;
    /// <summary>
    /// Writable through NewCss, so the CSS applied on the next Execute can change while _oldCss
    /// stays fixed for Undo.
    /// </summary>
    private string _newCss;

    public string Description => "Edit global CSS";
    public string? DescriptionKey => "LandingPage_Hist_EditGlobalCss";

    public string NewCss
    {
        get => _newCss;
        set => _newCss = value;
    }

    public LpChangeGlobalCssCommand(string oldCss, string newCss)
    {
        _oldCss = oldCss;
        _newCss = newCss;
    }

    public void Execute(LandingPageDocument doc) => doc.GlobalCss = _newCss;
    public void Undo(LandingPageDocument doc) => doc.GlobalCss = _oldCss;
}

/// <summary>
/// Command: change the active content theme (exchangeable). Swaps ContentThemeId
/// and ContentThemeCss snapshot.
/// </summary>
public class LpChangeThemeCommand : ILandingPageCommand
{
    /// <summary>
    /// The theme id and its CSS snapshot are always assigned together, in both Execute and Undo.
    /// </summary>
    private readonly string? _oldThemeId;
    private readonly string? _oldThemeCss;
    private readonly string? _newThemeId;
    private readonly string? _newThemeCss;

    public string Description => "Change theme";
    public string? DescriptionKey => "LandingPage_Hist_ChangeTheme";

    public LpChangeThemeCommand(string? oldThemeId, string? oldThemeCss, string? newThemeId, string? newThemeCss)
    {
        _oldThemeId = oldThemeId;
        _oldThemeCss = oldThemeCss;
        _newThemeId = newThemeId;
        _newThemeCss = newThemeCss;
    }

    public void Execute(LandingPageDocument doc)
    {
        doc.ContentThemeId = _newThemeId;
        doc.ContentThemeCss = _newThemeCss;
    }

    public void Undo(LandingPageDocument doc)
    {
        doc.ContentThemeId = _oldThemeId;
        doc.ContentThemeCss = _oldThemeCss;
    }
}

/// <summary>
/// Command: replace the entire document (e.g., apply a template).
/// </summary>
public class LpReplaceDocumentCommand : ILandingPageCommand
{
    /// <summary>
    /// Old state is read in the constructor, so the command has to be created from the same
    /// document it will later run on.
    /// </summary>
    private readonly List<LandingPageSection> _oldSections;
    private readonly string? _oldTemplateId;
    private readonly LandingPageMetadata _oldMetadata;
    private readonly string _oldGlobalCss;
    private readonly List<LandingPageSection> _newSections;
    private readonly string? _newTemplateId;
    private readonly LandingPageMetadata _newMetadata;
    private readonly string _newGlobalCss;

    public string Description { get; }
    public string? DescriptionKey { get; }
    public string[] DescriptionArgs { get; }

    public LpReplaceDocumentCommand(string description, LandingPageDocument doc,
        List<LandingPageSection> newSections, string? newTemplateId,
        LandingPageMetadata? newMetadata = null, string? newGlobalCss = null,
        string? descriptionKey = null, string[]? descriptionArgs = null)
    {
        Description = description;
        DescriptionKey = descriptionKey;
        DescriptionArgs = descriptionArgs ?? Array.Empty<string>();
        // Copies the list so that clearing doc.Sections in Execute keeps the old sections. The
        // section objects themselves are shared by both lists.
        _oldSections = new List<LandingPageSection>(doc.Sections);
        _oldTemplateId = doc.TemplateId;
        _oldMetadata = doc.Metadata;
        _oldGlobalCss = doc.GlobalCss;
        _newSections = newSections;
        _newTemplateId = newTemplateId;
        // A null argument keeps the document's current metadata or CSS, so Execute leaves that
        // value as it was.
        _newMetadata = newMetadata ?? doc.Metadata;
        _newGlobalCss = newGlobalCss ?? doc.GlobalCss;
    }

    public void Execute(LandingPageDocument doc)
    {
        // Clear then AddRange refills the document's existing list object rather than giving it a
        // new one.
        doc.Sections.Clear();
        doc.Sections.AddRange(_newSections);
        doc.TemplateId = _newTemplateId;
        doc.Metadata = _newMetadata;
        doc.GlobalCss = _newGlobalCss;
    }

    public void Undo(LandingPageDocument doc)
    {
        doc.Sections.Clear();
        doc.Sections.AddRange(_oldSections);
        doc.TemplateId = _oldTemplateId;
        doc.Metadata = _oldMetadata;
        doc.GlobalCss = _oldGlobalCss;
    }
}

/// <summary>
/// Command: composite command that groups multiple sub-commands into one undo/redo entry.
/// </summary>
public class LpCompositeCommand : ILandingPageCommand
{
    /// <summary>
    /// Children run in list order. Undo walks them backward so each child undoes against the state
    /// its own Execute left. For example, with an add-section followed by a field edit, Undo
    /// reverts the edit first and then removes the section.
    /// </summary>
    private readonly List<ILandingPageCommand> _commands;

    public string Description { get; }
    public string? DescriptionKey { get; }
    public string[] DescriptionArgs { get; }

    public LpCompositeCommand(string description, List<ILandingPageCommand> commands,
        string? descriptionKey = null, string[]? descriptionArgs = null)
    {
        Description = description;
        DescriptionKey = descriptionKey;
        DescriptionArgs = descriptionArgs ?? Array.Empty<string>();
        _commands = commands;
    }

    public void Execute(LandingPageDocument doc)
    {
        foreach (var cmd in _commands)
            cmd.Execute(doc);
    }

    public void Undo(LandingPageDocument doc)
    {
        for (int i = _commands.Count - 1; i >= 0; i--)
            _commands[i].Undo(doc);
    }
}

/// <summary>
/// Command: change background config.
/// </summary>
public class LpChangeBackgroundCommand : ILandingPageCommand
{
    private readonly LandingPageBackgroundConfig? _oldConfig;
    private readonly LandingPageBackgroundConfig? _newConfig;

    public string Description => "Change background";
    public string? DescriptionKey => "LandingPage_Hist_ChangeBackground";

    public LpChangeBackgroundCommand(LandingPageBackgroundConfig? oldConfig, LandingPageBackgroundConfig? newConfig)
    {
        // Configs pass through Clone both when stored and on every apply. A null config stays null
        // and sets doc.Background to null.
        _oldConfig = oldConfig?.Clone();
        _newConfig = newConfig?.Clone();
    }

    public void Execute(LandingPageDocument doc) => doc.Background = _newConfig?.Clone();
    public void Undo(LandingPageDocument doc) => doc.Background = _oldConfig?.Clone();
}

/// <summary>
/// Command: change image settings on a field.
/// </summary>
public class LpChangeImageSettingsCommand : ILandingPageCommand
{
    private readonly string _entityId;
    private readonly string _fieldKey;
    private readonly LandingPageImageSettings? _oldSettings;
    private readonly LandingPageImageSettings? _newSettings;

    public string Description => "Change image settings";
    public string? DescriptionKey => "LandingPage_Hist_ChangeImageSettings";

    public LpChangeImageSettingsCommand(string entityId, string fieldKey,
        LandingPageImageSettings? oldSettings, LandingPageImageSettings? newSettings)
    {
        _entityId = entityId;
        _fieldKey = fieldKey;
        _oldSettings = oldSettings?.Clone();
        _newSettings = newSettings?.Clone();
    }

    public void Execute(LandingPageDocument doc) => ApplySettings(doc, _newSettings);
    public void Undo(LandingPageDocument doc) => ApplySettings(doc, _oldSettings);

    /// <summary>
    /// Finds the entity by Id across sections and their sub-components and stops at the first
    /// match. Null settings remove the field's entry if the dictionary exists. Otherwise the entry
    /// is set to a Clone of the settings. An unknown id changes nothing.
    /// </summary>
    private void ApplySettings(LandingPageDocument doc, LandingPageImageSettings? settings)
    {
        foreach (var section in doc.Sections)
        {
            if (section.Id == _entityId)
            {
                if (settings == null)
                    section.ImageSettings?.Remove(_fieldKey);
                else
                {
                    // ??= creates the dictionary only the first time settings are applied to this
                    // section.
                    section.ImageSettings ??= new();
                    section.ImageSettings[_fieldKey] = settings.Clone();
                }
                return;
            }
            foreach (var sub in section.SubComponents)
            {
                if (sub.Id == _entityId)
                {
                    if (settings == null)
                        sub.ImageSettings?.Remove(_fieldKey);
                    else
                    {
                        // Same on-demand creation for a sub-component's dictionary before its
                        // entry is set.
                        sub.ImageSettings ??= new();
                        sub.ImageSettings[_fieldKey] = settings.Clone();
                    }
                    return;
                }
            }
        }
    }
}
