/*
 * Handles editor interactions for a landing-page designer: dropping palette elements into grid
 * cells, reordering sections and sub-components, undo/redo, visibility toggles, section layout and
 * CSS, button link settings, metadata, page/popup behavior with popup sizing, and GDPR label
 * mapping. Structural and toggle edits are wrapped in command objects run through _undoRedo
 * against _doc, while many simple setters write to the model directly; nearly every mutation ends
 * with NotifyDocumentChanged. Selection is shared state held in _selectedSectionId,
 * _selectedSection and _selectedComponentId, where _selectedComponentId can hold either a section
 * Id or a sub-component Id, so lookups try sections first and then sub-components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Rennedex.PowerTools.Components.Common;

namespace Rennedex.PowerTools.Components.Tools
{
    public partial class RennedexLandingPage : RennedexResponsiveComponentBase, System.IAsyncDisposable
    {
        // --- Tree & navigation logic ---
        private void OnPaletteDropOnGridCell(LandingPageSection targetSection, string gridId, int cellIndex)
        {
            // Rejects the drop in read-only mode or when the drag is not an element drag;
            // _paletteDragType is cleared on every exit path so a leftover drag state cannot
            // affect a later drop.
            if (ReadOnly || _paletteDragType != "element")
            {
                _paletteDragType = null;
                return;
            }
            var type = _paletteDragComponentType;
            // Grid cells accept only text (headings, paragraphs) and button elements.
            if (type != LandingPageComponentType.Text && type != LandingPageComponentType.Button)
            {
                _paletteDragType = null;
                return;
            }
            // The new Order is one above the highest Order in the whole section, not just in this
            // grid; for example Orders 0, 3 and 5 give 6, and an empty section gives 0.
            int maxOrder = targetSection.SubComponents.Count > 0
                ? targetSection.SubComponents.Max(c => c.Order) + 1 : 0;
            var newSub = LandingPageTemplates.CreateSubComponentFromType(type, maxOrder);
            // ParentSubComponentId and CellIndex tie the new element to the grid and to the cell
            // it was dropped on.
            newSub.ParentSubComponentId = gridId;
            newSub.CellIndex = cellIndex;
            TranslateNewSubComponentLabel(newSub);
            // Adding through a command lets PerformUndo remove the element again.
            var cmd = new LpAddSubComponentCommand(targetSection.Id, newSub);
            _undoRedo.Execute(cmd, _doc);
            // Expands the section in the tree and selects the new element, setting the section Id,
            // section object and component Id together so they agree.
            _expandedSections.Add(targetSection.Id);
            _selectedSectionId = targetSection.Id;
            _selectedSection = targetSection;
            _selectedComponentId = newSub.Id;
            _paletteDragType = null;
            NotifyDocumentChanged();
        }

        private void OnSidebarDrop(string targetId)
        {
            // The drop highlight is cleared first, so it goes away even when the drop is ignored
            // below.
            _dropTargetSidebarId = null;
            // No drag in progress, or a section dropped onto itself, needs no reorder.
            if (_dragSidebarId == null || _dragSidebarId == targetId) return;

            var fromSec = _doc.Sections.FirstOrDefault(s => s.Id == _dragSidebarId);
            var toSec = _doc.Sections.FirstOrDefault(s => s.Id == targetId);
            if (fromSec != null && toSec != null)
            {
                // These indices are positions in the Sections list as stored.
                int fromIdx = _doc.Sections.IndexOf(fromSec);
                int toIdx = _doc.Sections.IndexOf(toSec);
                if (fromIdx != toIdx)
                {
                    // LpReorderSectionCommand receives raw list positions, not Order values.
                    var cmd = new LpReorderSectionCommand(fromIdx, toIdx, fromSec.Label);
                    _undoRedo.Execute(cmd, _doc);
                    NotifyDocumentChanged();
                }
            }
            // Drag state is cleared only after a drop that got past the early return.
            _dragSidebarId = null;
        }

        /// <summary>
        /// The selected Id is tried as a section first, then as a sub-component in each section;
        /// the answer depends on its position in the Order-sorted list, so the first item by Order
        /// returns false and an unknown Id returns false.
        /// </summary>
        private bool CanMoveSelectedUp()
        {
            if (_selectedComponentId == null || ReadOnly) return false;
            var sec = _doc.Sections.FirstOrDefault(s => s.Id == _selectedComponentId);
            if (sec != null)
            {
                var ordered = _doc.Sections.OrderBy(s => s.Order).ToList();
                return ordered.IndexOf(sec) > 0;
            }
            foreach (var s in _doc.Sections)
            {
                var sub = s.SubComponents.FirstOrDefault(c => c.Id == _selectedComponentId);
                if (sub != null)
                {
                    var ordered = s.SubComponents.OrderBy(c => c.Order).ToList();
                    return ordered.IndexOf(sub) > 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Mirror of CanMoveSelectedUp: the last item by Order returns false, so a list of one item
        /// can move neither up nor down.
        /// </summary>
        private bool CanMoveSelectedDown()
        {
            if (_selectedComponentId == null || ReadOnly) return false;
            var sec = _doc.Sections.FirstOrDefault(s => s.Id == _selectedComponentId);
            if (sec != null)
            {
                var ordered = _doc.Sections.OrderBy(s => s.Order).ToList();
                return ordered.IndexOf(sec) < ordered.Count - 1;
            }
            foreach (var s in _doc.Sections)
            {
                var sub = s.SubComponents.FirstOrDefault(c => c.Id == _selectedComponentId);
                if (sub != null)
                {
                    var ordered = s.SubComponents.OrderBy(c => c.Order).ToList();
                    return ordered.IndexOf(sub) < ordered.Count - 1;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the neighbour by Order, then converts both items to raw list positions for the
        /// command, matching the checks in CanMoveSelectedUp.
        /// </summary>
        private void MoveSelectedUp()
        {
            if (_selectedComponentId == null || ReadOnly) return;
            var sec = _doc.Sections.FirstOrDefault(s => s.Id == _selectedComponentId);
            if (sec != null)
            {
                var ordered = _doc.Sections.OrderBy(s => s.Order).ToList();
                int idx = ordered.IndexOf(sec);
                if (idx > 0)
                {
                    // The neighbour is found in the Order-sorted list; the command moves by list position.
                    var cmd = new LpReorderSectionCommand(_doc.Sections.IndexOf(sec), _doc.Sections.IndexOf(ordered[idx - 1]), sec.Label);
                    _undoRedo.Execute(cmd, _doc);
                    NotifyDocumentChanged();
                }
                // Returns even when nothing moved, so a section Id is never also searched among
                // sub-components.
                return;
            }
            // Only the first section containing the Id is used; the neighbour is any sub-component
            // of that section by Order, whatever grid or cell it belongs to.
            foreach (var s in _doc.Sections)
            {
                var sub = s.SubComponents.FirstOrDefault(c => c.Id == _selectedComponentId);
                if (sub != null)
                {
                    var ordered = s.SubComponents.OrderBy(c => c.Order).ToList();
                    int idx = ordered.IndexOf(sub);
                    if (idx > 0)
                    {
                        var cmd = new LpReorderSubComponentCommand(s.Id, s.SubComponents.IndexOf(sub), s.SubComponents.IndexOf(ordered[idx - 1]), sub.Label);
                        _undoRedo.Execute(cmd, _doc);
                        NotifyDocumentChanged();
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Mirror of MoveSelectedUp, using the next item by Order instead of the previous one.
        /// </summary>
        private void MoveSelectedDown()
        {
            if (_selectedComponentId == null || ReadOnly) return;
            var sec = _doc.Sections.FirstOrDefault(s => s.Id == _selectedComponentId);
            if (sec != null)
            {
                var ordered = _doc.Sections.OrderBy(s => s.Order).ToList();
                int idx = ordered.IndexOf(sec);
                if (idx < ordered.Count - 1)
                {
                    var cmd = new LpReorderSectionCommand(_doc.Sections.IndexOf(sec), _doc.Sections.IndexOf(ordered[idx + 1]), sec.Label);
                    _undoRedo.Execute(cmd, _doc);
                    NotifyDocumentChanged();
                }
                return;
            }
            foreach (var s in _doc.Sections)
            {
                var sub = s.SubComponents.FirstOrDefault(c => c.Id == _selectedComponentId);
                if (sub != null)
                {
                    var ordered = s.SubComponents.OrderBy(c => c.Order).ToList();
                    int idx = ordered.IndexOf(sub);
                    if (idx < ordered.Count - 1)
                    {
                        var cmd = new LpReorderSubComponentCommand(s.Id, s.SubComponents.IndexOf(sub), s.SubComponents.IndexOf(ordered[idx + 1]), sub.Label);
                        _undoRedo.Execute(cmd, _doc);
                        NotifyDocumentChanged();
                    }
                    return;
                }
            }
        }

        // --- Undo / Redo ---
        private void PerformUndo()
        {
            // FlushPendingFieldCommand runs before Undo; PerformRedo does not call it.
            FlushPendingFieldCommand();
            _undoRedo.Undo(_doc);
            // Undo may remove or replace the selected section, so the selection is re-resolved
            // before notifying.
            RefreshSelection();
            NotifyDocumentChanged();
        }

        private void PerformRedo()
        {
            _undoRedo.Redo(_doc);
            RefreshSelection();
            NotifyDocumentChanged();
        }

        /// <summary>
        /// Looks the section up again by Id because the stored object may no longer be in the
        /// document; if it is gone, both Ids are cleared. Only the section is checked, so a
        /// _selectedComponentId inside a surviving section is kept as is.
        /// </summary>
        private void RefreshSelection()
        {
            _selectedSection = _doc.Sections.FirstOrDefault(s => s.Id == _selectedSectionId);
            if (_selectedSection == null)
            {
                _selectedSectionId = null;
                _selectedComponentId = null;
            }
        }

        // --- Visibility Toggles with Undo ---
        private void ExecuteToggleVisibility(LandingPageSection sec)
        {
            // Old and new values are captured now and the getter and setter close over this
            // section object, so undo restores exactly the value before the click.
            var old = sec.IsVisible;
            var cmd = new LpChangePropertyCommand<bool>("Visible", old, !old, () => sec.IsVisible, v => sec.IsVisible = v);
            _undoRedo.Execute(cmd, _doc);
            NotifyDocumentChanged();
        }

        private void ExecuteToggleEditorHidden(LandingPageSection sec)
        {
            // Same command pattern as the visibility toggle, applied to IsEditorHidden.
            var old = sec.IsEditorHidden;
            var cmd = new LpChangePropertyCommand<bool>("EditorHidden", old, !old, () => sec.IsEditorHidden, v => sec.IsEditorHidden = v);
            _undoRedo.Execute(cmd, _doc);
            NotifyDocumentChanged();
        }

        private void ExecuteToggleSubVisibility(LandingPageSubComponent sc)
        {
            // Same pattern for a sub-component's IsVisible, with its own property name string.
            var old = sc.IsVisible;
            var cmd = new LpChangePropertyCommand<bool>("SubVisible", old, !old, () => sc.IsVisible, v => sc.IsVisible = v);
            _undoRedo.Execute(cmd, _doc);
            NotifyDocumentChanged();
        }

        private void ExecuteToggleSubEditorHidden(LandingPageSubComponent sc)
        {
            var old = sc.IsEditorHidden;
            var cmd = new LpChangePropertyCommand<bool>("SubEditorHidden", old, !old, () => sc.IsEditorHidden, v => sc.IsEditorHidden = v);
            _undoRedo.Execute(cmd, _doc);
            NotifyDocumentChanged();
        }

        /// <summary>
        /// Removal goes through a command so undo can restore the sub-component.
        /// </summary>
        private void ExecuteRemoveSubComponent(string sectionId, LandingPageSubComponent sc)
        {
            var cmd = new LpRemoveSubComponentCommand(sectionId, sc);
            _undoRedo.Execute(cmd, _doc);
            // If the removed element was selected, selection moves to its parent section Id so it
            // does not point at a removed element.
            if (_selectedComponentId == sc.Id)
            {
                _selectedComponentId = sectionId;
            }
            NotifyDocumentChanged();
        }

        // --- Structural Changes (Layout changes, label changes, etc.) ---
        private void OnStandardHeightChanged(double value)
        {
            if (_selectedSection == null || ReadOnly) return;
            // Height is rounded and clamped to 0..1440; for example 1500.4 gives 1440 and 99.6
            // gives 100. These layout setters write directly rather than through _undoRedo.
            _selectedSection.StandardHeight = Math.Clamp((int)Math.Round(value), 0, 1440);
            NotifyDocumentChanged();
        }

        private void OnPaddingVerticalChanged(double value)
        {
            if (_selectedSection == null || ReadOnly) return;
            // Math.Round uses round-half-to-even by default, so 12.5 becomes 12 and 13.5 becomes
            // 14; no clamping is applied to padding.
            _selectedSection.PaddingVertical = (int)Math.Round(value);
            NotifyDocumentChanged();
        }

        private void OnPaddingHorizontalChanged(double value)
        {
            if (_selectedSection == null || ReadOnly) return;
            _selectedSection.PaddingHorizontal = (int)Math.Round(value);
            NotifyDocumentChanged();
        }

        private void OnSectionLabelChanged(string? val)
        {
            if (_selectedSection == null) return;
            // The label is assigned directly, not through a command.
            _selectedSection.Label = val;
            NotifyDocumentChanged();
        }

        private void OnSectionCssClassChanged(string? val)
        {
            if (_selectedSection == null) return;
            // The CSS command carries old and new values for both class and custom CSS; here only
            // the class changes, so the current custom CSS is passed as both old and new.
            var cmd = new LpChangeSectionCssCommand(_selectedSection.Id, _selectedSection.CssClass, val, _selectedSection.CustomCss, _selectedSection.CustomCss);
            _undoRedo.Execute(cmd, _doc);
            NotifyDocumentChanged();
        }

        private void OnSectionCustomCssChanged(string? val)
        {
            if (_selectedSection == null) return;
            // Mirror of the class handler: the class is passed unchanged and only custom CSS takes
            // the new value.
            var cmd = new LpChangeSectionCssCommand(_selectedSection.Id, _selectedSection.CssClass, _selectedSection.CssClass, _selectedSection.CustomCss, val);
            _undoRedo.Execute(cmd, _doc);
            NotifyDocumentChanged();
        }

        private void OnSectionBackgroundColorChanged(string? val)
        {
            if (_selectedSection == null) return;
            _selectedSection.BackgroundColor = val;
            NotifyDocumentChanged();
        }

        private void OnTrackingIdChanged(string? val)
        {
            // The tracking Id goes to the selected sub-component when it belongs to the selected
            // section, otherwise to the section itself; with no section selected nothing is
            // written, but listeners are still notified.
            var sub = _selectedSection?.SubComponents.FirstOrDefault(sc => sc.Id == _selectedComponentId);
            if (sub != null)
            {
                sub.TrackingId = val;
            }
            else if (_selectedSection != null)
            {
                _selectedSection.TrackingId = val;
            }
            NotifyDocumentChanged();
        }

        // --- Button Link ---
        private void ToggleButtonLinkPopover()
        {
            // Only flips popover visibility; the document is not touched, so NotifyDocumentChanged
            // is not called.
            _showButtonLinkPopover = !_showButtonLinkPopover;
        }

        private void OnButtonLinkTypeChanged(string? val)
        {
            // Applies only to a Button sub-component in the selected section; if the link_type
            // field is missing, nothing changes.
            var sub = _selectedSection?.SubComponents.FirstOrDefault(sc => sc.Id == _selectedComponentId);
            if (sub == null || sub.SubComponentType != "Button") return;
            var linkTypeField = sub.Fields.FirstOrDefault(f => f.Key == "link_type");
            if (linkTypeField == null) return;
            linkTypeField.Value = val;
            // Reset URL value when switching types
            var urlField = sub.Fields.FirstOrDefault(f => f.Key == "link_url");
            if (urlField != null)
            {
                urlField.Value = val switch
                {
                    "External" => "https://",
                    "Anchor" => "#",
                    "JavaScript" => "",
                    "ClosePopup" => "",
                    _ => urlField.Value
                };
            }
            NotifyDocumentChanged();
        }

        private void OnButtonLinkTargetChanged(string? val)
        {
            var sub = _selectedSection?.SubComponents.FirstOrDefault(sc => sc.Id == _selectedComponentId);
            if (sub == null || sub.SubComponentType != "Button") return;
            // A missing link_type is treated as External; Page links edit link_page_slug and every
            // other type edits link_url.
            string linkType = GetSubFieldValue(sub, "link_type") ?? "External";
            string fieldKey = linkType == "Page" ? "link_page_slug" : "link_url";
            var targetField = sub.Fields.FirstOrDefault(f => f.Key == fieldKey);
            if (targetField == null) return;
            // The old value is captured before it is overwritten so SyncJsLinkStub can compare
            // function names; null becomes an empty string.
            var previousValue = targetField.Value ?? "";
            targetField.Value = val;

            // For JavaScript links, a function name (e.g. "openCalendar") stays in the
            // link field. When the user renames the function here, keep the Top JS stub
            // in sync so the designer never leaves a dangling reference.
            if (linkType == "JavaScript")
            {
                SyncJsLinkStub(previousValue, val);
            }

            NotifyDocumentChanged();
        }

        /// <summary>
        /// Returns capture group 1 of JsIdentifierRegex, or null for blank input or no match.
        /// </summary>
        private static string? ExtractJsFunctionName(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var m = JsIdentifierRegex.Match(value);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// When a JavaScript link value changes, add or rename the referenced function in Top JS
        /// so the page keeps working during preview.
        /// </summary>
        private void SyncJsLinkStub(string? oldValue, string? newValue)
        {
            string? oldName = ExtractJsFunctionName(oldValue);
            string? newName = ExtractJsFunctionName(newValue);
            // An unchanged name, including both being null, leaves Top JS alone.
            if (oldName == newName) return;

            // Creates the script config if missing and seeds an empty Top JS with the default
            // before any edit.
            _doc.Scripts ??= new LandingPageScriptConfig();
            if (string.IsNullOrWhiteSpace(_doc.Scripts.TopJs))
                _doc.Scripts.TopJs = LandingPageScriptConfig.BuildDefaultTopJs();

            var topJs = _doc.Scripts.TopJs;

            // Rename an existing function declaration so the referenced body is preserved.
            if (oldName != null && newName != null
                && ContainsFunctionDeclaration(topJs, oldName)
                && !ContainsFunctionDeclaration(topJs, newName))
            {
                // The word boundary after the escaped name keeps similar names intact; renaming
                // "open" does not touch "function openCalendar". Every match is replaced and the
                // whitespace is normalised to one space.
                _doc.Scripts.TopJs = Regex.Replace(
                    topJs,
                    @"\bfunction\s+" + Regex.Escape(oldName) + @"\b",
                    "function " + newName);
                ShowNotification($"Renamed function '{oldName}' → '{newName}' in Top JS");
                // Returns so a stub is not also appended after a rename.
                return;
            }

            // Otherwise, add a fresh stub so the preview doesn't throw ReferenceError.
            if (newName != null && !ContainsFunctionDeclaration(topJs, newName))
            {
                string stub =
                    $"\n\nfunction {newName}(event) {{\n" +
                    $"    // Auto-generated stub for button JavaScript link.\n" +
                    $"    console.log('[rennedex] {newName} clicked', event);\n" +
                    $"}}\n";
                // TrimEnd removes trailing whitespace, and the stub starts with two newlines,
                // leaving one blank line before the new function.
                _doc.Scripts.TopJs = topJs.TrimEnd() + stub;
                ShowNotification($"Added function stub '{newName}' to Top JS");
            }
        }

        /// <summary>
        /// Matches only the form "function name"; other forms, such as assigning a function to a
        /// variable, are not detected.
        /// </summary>
        private static bool ContainsFunctionDeclaration(string js, string name)
            => Regex.IsMatch(js, @"\bfunction\s+" + Regex.Escape(name) + @"\b");

        private void ShowNotification(string message)
        {
            // Cancelling the previous token stops the old timer, so it cannot clear the new
            // message early, and each message gets its own four-second timer.
            _notificationMessage = message;
            _notificationCts?.Cancel();
            _notificationCts = new CancellationTokenSource();
            var token = _notificationCts.Token;
            // The delay runs on a thread-pool task, so the re-render is marshalled through
            // InvokeAsync; cancellation makes Task.Delay throw TaskCanceledException, which is
            // swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(4000, token);
                    _notificationMessage = null;
                    await InvokeAsync(StateHasChanged);
                }
                catch (TaskCanceledException) { }
            });
        }

        // --- Meta / Behavior / Popup Configurations ---
        private void OnMetaTitleChanged(string? val) { _doc.Metadata.Title = val; NotifyDocumentChanged(); }
        /// <summary>
        /// Metadata setters assign the value directly, not through _undoRedo, and then notify.
        /// </summary>
        private void OnMetaSlugChanged(string? val) { _doc.Metadata.Slug = val; NotifyDocumentChanged(); }
        private void OnMetaDescChanged(string? val) { _doc.Metadata.Description = val; NotifyDocumentChanged(); }
        private void OnMetaAuthorChanged(string? val) { _doc.Metadata.Author = val; NotifyDocumentChanged(); }
        private void OnMetaOgTitleChanged(string? val) { _doc.Metadata.OgTitle = val; NotifyDocumentChanged(); }
        private void OnMetaOgDescChanged(string? val) { _doc.Metadata.OgDescription = val; NotifyDocumentChanged(); }
        private void OnMetaOgImageChanged(string? val) { _doc.Metadata.OgImageUrl = val; NotifyDocumentChanged(); }
        private void OnMetaRobotsChanged(string? val) { _doc.Metadata.MetaRobots = val; NotifyDocumentChanged(); }
        private void OnMetaCanonicalChanged(string? val) { _doc.Metadata.CanonicalUrl = val; NotifyDocumentChanged(); }

        /// <summary>True when this document is the only project card still in Page behavior (Popup is not selectable).</summary>
        private bool IsOnlyPageBehaviorDoc()
        {
            // Applies only when this document is in Page behavior, and counts open tabs in Page
            // behavior, this one included; with two such tabs the result is false, so switching to
            // Popup is allowed.
            if (_doc.Behavior != LandingPageBehavior.Page) return false;
            return _tabs.Count(t => t.Document.Behavior == LandingPageBehavior.Page) <= 1;
        }

        private void OnPageBehaviorChanged(string? value)
        {
            // A null or unparsable value leaves the behavior unchanged.
            if (!Enum.TryParse<LandingPageBehavior>(value, out var next))
                return;
            // Switching the last Page document to Popup is refused without any message.
            if (next == LandingPageBehavior.Popup && IsOnlyPageBehaviorDoc())
                return;
            _doc.Behavior = next;
            NotifyDocumentChanged();
        }

        /// <summary>Minimum and maximum for <see cref="PopupSliderRange"/> follow <see cref="LandingPageDocument.PopupSizeUnit"/>: <c>px</c> uses 100–1600.</summary>
        private (double Min, double Max) PopupSliderRange()
        {
            // %, vw and vh map to 10–100, rem and em to 1–80, and every other unit, px included,
            // to 100–1600.
            var (min, max) = _doc.PopupSizeUnit switch
            {
                "%" => (10, 100),
                "vw" or "vh" => (10, 100),
                "rem" or "em" => (1, 80),
                _ => (100, 1600)
            };
            return (min, max);
        }

        /// <summary>
        /// Sets the CSS unit for popup width/height and clamps both dimensions to the new slider range.
        /// </summary>
        private void OnPopupSizeUnitChanged(string? val)
        {
            // Only listed units are accepted. Clamping can lose values: a width of 800px switched
            // to % becomes 100, and switching back to px leaves it at 100 instead of 800.
            if (!PopupSizeUnitOptions.Contains(val)) return;
            _doc.PopupSizeUnit = val!;
            var (min, max) = PopupSliderRange();
            _doc.PopupWidth = Math.Clamp(_doc.PopupWidth, min, max);
            _doc.PopupHeight = Math.Clamp(_doc.PopupHeight, min, max);
            NotifyDocumentChanged();
        }

        /// <summary>
        /// Width and height are stored as given, with no clamp to PopupSliderRange here.
        /// </summary>
        private void OnPopupWidthChanged(double val) { _doc.PopupWidth = val; NotifyDocumentChanged(); }
        private void OnPopupHeightChanged(double val) { _doc.PopupHeight = val; NotifyDocumentChanged(); }
        private void OnPopupWidthAutoChanged(bool val) { _doc.PopupWidthAuto = val; NotifyDocumentChanged(); }
        private void OnPopupHeightAutoChanged(bool val) { _doc.PopupHeightAuto = val; NotifyDocumentChanged(); }
        /// <summary>
        /// Border width and radius are rounded to whole numbers using the same half-to-even rule.
        /// </summary>
        private void OnPopupBorderWidthChanged(double val) { _doc.PopupBorderWidth = (int)Math.Round(val); NotifyDocumentChanged(); }
        private void OnPopupBorderColorChanged(string? val) { _doc.PopupBorderColor = val; NotifyDocumentChanged(); }
        private void OnPopupBorderRadiusChanged(double val) { _doc.PopupBorderRadius = (int)Math.Round(val); NotifyDocumentChanged(); }
        private void OnPopupIsModalChanged(bool val) { _doc.PopupIsModal = val; NotifyDocumentChanged(); }
        private void OnPopupHideHeaderChanged(bool val) { _doc.PopupHideHeader = val; NotifyDocumentChanged(); }

        // --- GDPR panel selection-state helpers ---
        private string RenderLocationLabel(GdprRenderLocation loc) => loc switch
        {
            GdprRenderLocation.BottomBanner     => L("LandingPage_GdprRenderBottomBanner",     "Bottom banner"),
            GdprRenderLocation.TopBanner        => L("LandingPage_GdprRenderTopBanner",        "Top banner"),
            GdprRenderLocation.CenterModal      => L("LandingPage_GdprRenderCenterModal",      "Center modal"),
            GdprRenderLocation.BottomLeftCorner => L("LandingPage_GdprRenderBottomLeftCorner", "Bottom-left corner"),
            GdprRenderLocation.BottomRightCorner => L("LandingPage_GdprRenderBottomRightCorner", "Bottom-right corner"),
            _ => loc.ToString(),
        };

        /// <summary>
        /// Lists one label per enum value, in enum declaration order.
        /// </summary>
        private List<string> GdprRenderLocationLabels() =>
            Enum.GetValues<GdprRenderLocation>().Select(RenderLocationLabel).ToList();

        /// <summary>
        /// Maps a label back by comparing it with each value's label; the first match wins, and an
        /// unmatched label yields default(GdprRenderLocation), the zero value.
        /// </summary>
        private GdprRenderLocation ParseRenderLocationLabel(string label) =>
            Enum.GetValues<GdprRenderLocation>().FirstOrDefault(v => RenderLocationLabel(v) == label);

        /// <summary>
        /// Provider brand names are shown as written; only None goes through localization.
        /// </summary>
        private string ProviderLabel(GdprExternalProvider p) => p switch
        {
            GdprExternalProvider.None              => L("LandingPage_GdprProviderNone",    "None"),
            GdprExternalProvider.OneTrust          => "OneTrust",
            GdprExternalProvider.CookieBot         => "CookieBot",
            GdprExternalProvider.CookieInformation => "Cookie Information",
            GdprExternalProvider.Ecomply           => "Ecomply",
            GdprExternalProvider.TrustArc          => "TrustArc",
            GdprExternalProvider.HubSpot           => "HubSpot",
            _ => p.ToString(),
        };

        private List<string> GdprProviderLabels() =>
            Enum.GetValues<GdprExternalProvider>().Select(ProviderLabel).ToList();

        /// <summary>
        /// Same reverse lookup as for render locations: the first matching label wins, and an
        /// unmatched label yields the zero value.
        /// </summary>
        private GdprExternalProvider ParseProviderLabel(string label) =>
            Enum.GetValues<GdprExternalProvider>().FirstOrDefault(v => ProviderLabel(v) == label);

        /// <summary>
        /// Consent category labels are used for display only; no reverse parse is defined for them.
        /// </summary>
        private string ConsentCategoryLabel(GdprConsentCategory cat) => cat switch
        {
            GdprConsentCategory.Necessary  => L("LandingPage_GdprCatNecessary",  "Necessary"),
            GdprConsentCategory.Functional => L("LandingPage_GdprCatFunctional", "Functional"),
            GdprConsentCategory.Analytics  => L("LandingPage_GdprCatAnalytics",  "Analytics"),
            GdprConsentCategory.Marketing  => L("LandingPage_GdprCatMarketing",  "Marketing"),
            _ => cat.ToString(),
        };

        /// <summary>
        /// Framework badge labels follow the same pattern: localized text with an English fallback
        /// and the enum name for values not listed.
        /// </summary>
        private string FrameworkLabel(GdprFrameworkBadge fw) => fw switch
        {
            GdprFrameworkBadge.DataPrivacyFramework => L("LandingPage_GdprFwDpf",  "Data Privacy Framework"),
            GdprFrameworkBadge.IsoIec27701          => L("LandingPage_GdprFwIso",  "ISO/IEC 27701"),
            GdprFrameworkBadge.IabTcf               => L("LandingPage_GdprFwIab",  "IAB TCF (display only)"),
            GdprFrameworkBadge.IcoUk                => L("LandingPage_GdprFwIcoUk","ICO (UK)"),
            _ => fw.ToString(),
        };
    }
}
