/*
 * Turns templates, property-panel edits and palette drops into changes to the landing page
 * document being edited, and renders the property editors and pickers that drive those edits.
 * Applying a template deep-clones it into a fresh project with new IDs and rebuilds the tabs.
 * Field edits all go through OnFieldChanged, which merges keystrokes on one field into a single
 * undo command. Structural additions go through LpAdd… commands on _undoRedo. These paths share
 * the selection state (_selectedComponentId, _selectedSectionId, _selectedSection,
 * _expandedSections), and each edit path ends by calling NotifyDocumentChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;

namespace Rennedex.PowerTools.Components.Tools
{
	/// <summary>
	/// Visual drag-and-drop landing page builder.
	/// </summary>
	public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
	{
		#region Template Application

		/// <summary>
		/// An unknown template id does nothing. Multi-page templates are handed off whole, so the
		/// cloning and ID rewriting below applies only to single-page templates.
		/// </summary>
		private void ApplyTemplateById(string templateId)
		{
			var template = _templates.FirstOrDefault(t => t.Id == templateId);
			if (template == null) return;

			if (template.IsMultiPage)
			{
				// Multi-page template
				ApplyMultiPageTemplate(template);
				return;
			}

			// Deep-clone to avoid mutating the shared static template
			var opts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
			// The template is cloned by a JSON round trip so that edits never reach the shared
			// template. The same camelCase options are used both ways so property names match on
			// the way back in.
			// A template authored as a whole page (the GDPR popup) is cloned with its page settings and
			// sections, as in CreateNewPageTab; the others bring their behaviour (a popup page).
			// A null deserialize result becomes an empty list, so the page is still built, just
			// with no sections.
			var doc = template.Document != null
				? JsonSerializer.Deserialize<LandingPageDocument>(JsonSerializer.Serialize(template.Document, opts), opts)!
				: new LandingPageDocument
				{
					Behavior = template.Behavior,
					Sections = JsonSerializer.Deserialize<List<LandingPageSection>>(JsonSerializer.Serialize(template.Sections, opts), opts) ?? new List<LandingPageSection>()
				};
			// Every section and sub-component gets a new Id, because selection, drop targeting and
			// the add commands find entities by Id; a second copy of the same template must not
			// share IDs with the first.
			var clonedSections = doc.Sections;
			foreach (var sec in clonedSections)
			{
				sec.Id = Guid.NewGuid().ToString("N");

				// Regenerate SubComponent IDs
				var idMap = new Dictionary<string, string>();
				// IDs are rewritten in two passes so that a child listed before its parent still
				// finds the parent's new Id. For example, if child B (parent "a1") comes before A
				// ("a1"), a single pass would read the map before "a1" was added.
				foreach (var sub in sec.SubComponents)
				{
					var oldSubId = sub.Id;
					var newSubId = Guid.NewGuid().ToString("N");
					idMap[oldSubId] = newSubId;
					sub.Id = newSubId;
				}
				// Resolve ParentSubComponentId references
				foreach (var sub in sec.SubComponents)
				{
					// A null parent, or one that does not appear among this section's old IDs, is
					// left unchanged.
					if (sub.ParentSubComponentId != null && idMap.TryGetValue(sub.ParentSubComponentId, out var newParent))
						sub.ParentSubComponentId = newParent;
				}
				// Translate user-facing labels expressed as localization keys
				TranslateNewSectionLabel(sec);
				foreach (var sub in sec.SubComponents)
					TranslateNewSubComponentLabel(sub);
			}

			// The page itself also gets a new Id, and its title is taken from the template name.
			doc.Id = Guid.NewGuid().ToString("N");
			doc.Metadata.Title = template.Name;

			var project = new LandingPageProject
			{
				Name = template.Name,
				Pages = new List<LandingPageDocument> { doc }
			};

			// The selection and expanded state are cleared before the tabs are rebuilt, because
			// they refer to IDs from the document being replaced.
			_selectedSectionId = null;
			_selectedSection = null;
			_selectedComponentId = null;
			_expandedSections.Clear();

			BuildTabsFromProject(project);
			NotifyDocumentChanged();
		}

		#endregion

		#region Field Change Handler

		/// <summary>
		/// For example, typing "Hi" into a heading creates one command with old value "" and new
		/// "H". The next keystroke only raises NewValue to "Hi", and a 500 ms pause records the
		/// step. Selecting another field flushes the pending command at once.
		/// </summary>
		private void OnFieldChanged(LandingPageField field, string value)
		{
			// Edits of one field are one pending command until a 500 ms pause in typing records it
			// as one undo step; an edit of another field records the pending one first.
			var parentSub = FindSubComponentOwningField(field);
			// The owner is the sub-component holding the field, else the section whose own Fields
			// list holds it, else the empty string. The pair of owner id and field key identifies
			// the pending command.
			var ownerId = parentSub?.Id ?? _doc.Sections.FirstOrDefault(s => s.Fields.Contains(field))?.Id ?? "";
			if (_pendingFieldCommand == null || _pendingFieldCommand.EntityId != ownerId || _pendingFieldCommand.FieldKey != field.Key)
			{
				FlushPendingFieldCommand();
				// The old value is read from field.Value here, before it is overwritten a few
				// lines below. Swapping these steps would record the new value as the undo target.
				_pendingFieldCommand = new LpChangeFieldValueCommand(ownerId, field.Key, field.Label ?? field.Key, field.Value ?? "", value);
			}
			_pendingFieldCommand.NewValue = value;
			field.Value = value;
			// Each edit cancels the previous delay, so only the last keystroke's timer can flush.
			_fieldDebounceTimer?.Cancel();
			_fieldDebounceTimer = new CancellationTokenSource();
			var token = _fieldDebounceTimer.Token;
			_ = Task.Delay(500, token).ContinueWith(_ => InvokeAsync(() =>
			{
				// The token is checked again inside the callback because a cancel can arrive after
				// the delay ends but before InvokeAsync runs the flush.
				if (token.IsCancellationRequested) return;
				FlushPendingFieldCommand();
				StateHasChanged();
			}), token);
			// The preview updates on every keystroke even though the undo step is recorded only
			// after the pause.
			NotifyDocumentChanged();

			// Auto-detect image dimensions when src changes
			if (field.Key == "src")
			{
				// Only a "src" change on an Image sub-component triggers dimension detection; a
				// section-level src field does not.
				if (parentSub != null && parentSub.SubComponentType == "Image")
				{
					DetectImageDimensionsAsync(parentSub, value);
				}
			}
		}

		/// <summary>
		/// Finds the owner with List.Contains on each sub-component's Fields. Returns null for
		/// fields that belong directly to a section or to no entity.
		/// </summary>
		private LandingPageSubComponent FindSubComponentOwningField(LandingPageField field)
		{
			foreach (var section in _doc.Sections)
			{
				foreach (var sub in section.SubComponents)
				{
					if (sub.Fields.Contains(field))
						return sub;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns property keys that are paired with the given key (heading/headingColor always together).
		/// </summary>
		private static IEnumerable<string> GetRelatedFieldKeys(string fieldKey)
		{
			// A change to either the heading or its colour yields both keys; any other key yields
			// just itself.
			if (fieldKey == "heading" || fieldKey == "headingColor")
				return new[] { "heading", "headingColor" };
			return new[] { fieldKey };
		}

		#endregion

		#region Selected Entity

		/// <summary>
		/// Sections are searched before sub-components. With nothing selected, or a stale id, the
		/// result has a null Id and null Fields, so callers must check Id before using Fields.
		/// </summary>
		private (string Id, string Label, string TypeName, List<LandingPageField> Fields, bool IsSection) GetSelectedEntity()
		{
			if (_selectedComponentId == null)
				return (null, "", "", null, false);

			// Check sections first
			var section = _doc.Sections.FirstOrDefault(s => s.Id == _selectedComponentId);
			if (section != null)
				return (section.Id, section.Label, section.SectionType.ToString(), section.Fields, true);

			// Check sub-components
			foreach (var sec in _doc.Sections)
			{
				var sub = sec.SubComponents.FirstOrDefault(c => c.Id == _selectedComponentId);
				if (sub != null)
					return (sub.Id, sub.Label, sub.SubComponentType, sub.Fields, false);
			}

			return (null, "", "", null, false);
		}

		#endregion

		#region Slider Value Render Helpers

		private RenderFragment RenderEditableSliderValue(string fieldKey, double currentValue, double min, double max, string unit, Action<double> onChanged)
		{
			return builder =>
			{
				// Only one slider can show the number box at a time, because edit mode is held as
				// a single field key.
				if (_editingSliderField == fieldKey)
				{
					builder.OpenElement(0, "input");
					builder.AddAttribute(1, "type", "number");
					builder.AddAttribute(2, "class", "rennedex-lp-inline-num");
					builder.AddAttribute(3, "min", min.ToString(CultureInfo.InvariantCulture));
					builder.AddAttribute(4, "max", max.ToString(CultureInfo.InvariantCulture));
					// The value is shown as a whole number, so 12.6 appears as 13.
					builder.AddAttribute(5, "value", currentValue.ToString("0", CultureInfo.InvariantCulture));
					builder.AddAttribute(6, "autofocus", true);
					builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
					{
						if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
						{
							// Typed values are clamped to the slider range: with max 100, entering
							// 250 applies 100. Input that does not parse applies nothing but still
							// leaves edit mode.
							var clamped = Math.Clamp(val, min, max);
							onChanged(clamped);
						}
						_editingSliderField = null;
					}));
					// Blur and Escape only leave edit mode; they never call onChanged themselves.
					builder.AddAttribute(8, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, _ =>
					{
						_editingSliderField = null;
					}));
					builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e =>
					{
						if (e.Key == "Escape")
							_editingSliderField = null;
					}));
					builder.CloseElement();
				}
				else
				{
					builder.OpenElement(10, "span");
					builder.AddAttribute(11, "class", "rennedex-lp-slider-value rennedex-lp-slider-value-clickable");
					builder.AddAttribute(12, "title", "Click to enter exact value");
					builder.AddAttribute(13, "onclick", EventCallback.Factory.Create(this, () => _editingSliderField = fieldKey));
					// The read-only label rounds and appends the unit, e.g. 12.6 with "px" shows
					// "13px".
					builder.AddContent(14, $"{(int)Math.Round(currentValue)}{unit}");
					builder.CloseElement();
				}
			};
		}

		#endregion

		#region Icon Catalog (Rennedex) - drives the visual icon picker

		/// <summary>
		/// Reflection-discovers every CSS-class string exposed by the Rennedex icon catalogs
		/// (Bootstrap, FontAwesome). Cached statically since the catalog never changes.
		/// </summary>
		private static List<(string Category, string Name, string Value)> GetIconCatalog()
		{
			// After the first call, the same list instance is returned every time.
			if (_iconCatalogCache != null)
				return _iconCatalogCache;

			var list = new List<(string Category, string Name, string Value)>();

			void Harvest(Type t, string category)
			{
				var fields = t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);
				foreach (var f in fields)
				{
					// Only constant string fields - those are the canonical icon class names.
					if (!f.IsLiteral || f.IsInitOnly || f.FieldType != typeof(string))
						continue;
					var value = f.GetRawConstantValue() as string;
					// Constants that are null, empty or whitespace are not offered as icons.
					if (string.IsNullOrWhiteSpace(value))
						continue;
					list.Add((category, f.Name, value));
				}
			}

			// All Bootstrap entries come before the FontAwesome ones in the list.
			Harvest(typeof(Rennedex.PowerTools.Components.Controls.RennedexIcons.Bootstrap), "Bootstrap");
			Harvest(typeof(Rennedex.PowerTools.Components.Controls.RennedexIcons.FontAwesome), "FontAwesome");

			_iconCatalogCache = list;
			return list;
		}

		/// <summary>
		/// Only one of _iconPickerField and _iconPickerSetter is set when the picker opens, which
		/// lets PickIcon know where to write. The filter is reset on each open.
		/// </summary>
		private void OpenIconPicker(LandingPageField field)
		{
			_iconPickerField = field;
			_iconPickerSetter = null;
			_iconPickerFilter = "";
			_showIconPicker = true;
		}

		/// <summary>
		/// Opens the picker bound to an arbitrary setter — used where the icon lives on a
		/// typed model property rather than a LandingPageField.
		/// </summary>
		private void OpenIconPickerForSetter(Action<string> setter)
		{
			_iconPickerField = null;
			_iconPickerSetter = setter;
			_iconPickerFilter = "";
			_showIconPicker = true;
		}

		private void CloseIconPicker()
		{
			_showIconPicker = false;
			_iconPickerField = null;
			_iconPickerSetter = null;
		}

		private void PickIcon(string cssClass)
		{
			// Pick goes through whichever channel opened the picker, then closes.
			if (_iconPickerField != null)
				OnFieldChanged(_iconPickerField, cssClass);
			else
				_iconPickerSetter?.Invoke(cssClass);
			// Closing clears both targets, so a later pick cannot reach a field or setter from an
			// earlier open.
			CloseIconPicker();
		}

		/// <summary>
		/// Renders the icon picker UI for a string icon field: a button that opens the modal,
		/// the live <see cref="RennedexIcon"/> preview, the current CSS class, and a clear button.
		/// </summary>
		private RenderFragment RenderIconPickerField(LandingPageField field)
		{
			return builder =>
			{
				int seq = 0;
				builder.OpenElement(seq++, "div");
				builder.AddAttribute(seq++, "class", "rennedex-lp-icon-picker-row");

				// Open button
				builder.OpenElement(seq++, "button");
				builder.AddAttribute(seq++, "type", "button");
				builder.AddAttribute(seq++, "class", "rennedex-lp-icon-picker-btn");
				builder.AddAttribute(seq++, "disabled", ReadOnly);
				builder.AddAttribute(seq++, "title", "Browse icon library");
				builder.AddAttribute(seq++, "onclick", EventCallback.Factory.Create(this, () => OpenIconPicker(field)));
				builder.OpenComponent<RennedexIcon>(seq++);
				// An empty value shows a placeholder smiley icon in the button, and the label
				// reads "Choose icon" instead of "Change".
				builder.AddAttribute(seq++, "Icon", string.IsNullOrWhiteSpace(field.Value) ? "bi bi-emoji-smile" : field.Value);
				builder.AddAttribute(seq++, "Size", 16);
				builder.CloseComponent();
				builder.AddContent(seq++, string.IsNullOrWhiteSpace(field.Value) ? " Choose icon" : " Change");
				builder.CloseElement();

				// Clear button (only when value set)
				if (!string.IsNullOrWhiteSpace(field.Value))
				{
					builder.OpenElement(seq++, "button");
					builder.AddAttribute(seq++, "type", "button");
					builder.AddAttribute(seq++, "class", "rennedex-lp-icon-picker-clear");
					builder.AddAttribute(seq++, "disabled", ReadOnly);
					builder.AddAttribute(seq++, "title", "Remove icon");
					// Clearing writes "" through OnFieldChanged, so removing an icon is undoable
					// like any other edit.
					builder.AddAttribute(seq++, "onclick", EventCallback.Factory.Create(this, () => OnFieldChanged(field, "")));
					builder.AddContent(seq++, "✕");
					builder.CloseElement();
				}

				// Class name display
				builder.OpenElement(seq++, "span");
				builder.AddAttribute(seq++, "class", "rennedex-lp-icon-picker-cssval");
				builder.AddContent(seq++, string.IsNullOrWhiteSpace(field.Value) ? "(no icon)" : field.Value);
				builder.CloseElement();

				builder.CloseElement();
			};
		}

		#endregion

		#region Field Editor (Rennedex Controls)

		/// <summary>
		/// Renders the correct Rennedex control for a field based on its type.
		/// </summary>
		private RenderFragment RenderFieldEditor(LandingPageField field, string entityId)
		{
			// Each field type maps to one Rennedex control. A field type not listed in the switch
			// renders nothing.
			return builder =>
			{
				switch (field.FieldType)
				{
					case LandingPageFieldType.RichText:
						// The text area edits the value with its markup stripped. Each change is
						// passed through WrapInOriginalTag together with the currently stored
						// value before it reaches OnFieldChanged.
						var textOnly = StripHtml(field.Value);
						builder.OpenComponent<RennedexTextArea>(0);
						builder.AddAttribute(1, "Value", textOnly);
						builder.AddAttribute(2, "Disabled", ReadOnly);
						builder.AddAttribute(3, "Placeholder", field.Placeholder ?? "Click in preview to edit");
						builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, (string val) =>
						{
							var wrapped = WrapInOriginalTag(val, field.Value);
							OnFieldChanged(field, wrapped);
						}));
						builder.CloseComponent();
						break;

					case LandingPageFieldType.PlainText:
						// Icon string fields get a visual picker (Rennedex RennedexIcons catalogs)
						// instead of a raw text input.
						if (field.Key == "icon")
						{
							// Only a field with the key "icon" gets the picker; every other
							// plain-text field is a text input.
							builder.AddContent(0, RenderIconPickerField(field));
						}
						else
						{
							builder.OpenComponent<RennedexTextInput>(0);
							builder.AddAttribute(1, "Value", field.Value);
							builder.AddAttribute(2, "Placeholder", field.Placeholder);
							builder.AddAttribute(3, "Disabled", ReadOnly);
							builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, (string val) => OnFieldChanged(field, val)));
							builder.CloseComponent();
						}
						break;

					case LandingPageFieldType.TextArea:
						builder.OpenComponent<RennedexTextArea>(0);
						builder.AddAttribute(1, "Value", field.Value);
						builder.AddAttribute(2, "Placeholder", field.Placeholder);
						builder.AddAttribute(3, "Disabled", ReadOnly);
						builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, (string val) => OnFieldChanged(field, val)));
						builder.CloseComponent();
						break;

					case LandingPageFieldType.Image:
						builder.OpenComponent<RennedexTextInput>(0);
						builder.AddAttribute(1, "Value", field.Value);
						builder.AddAttribute(2, "Placeholder", field.Placeholder ?? "Image URL...");
						builder.AddAttribute(3, "Disabled", ReadOnly);
						builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, (string val) => OnFieldChanged(field, val)));
						builder.CloseComponent();
						// The library and create/edit buttons are left out entirely in read-only
						// mode, not just disabled.
						if (!ReadOnly)
						{
							// The field and entity id are copied into locals, and the button
							// handlers use these copies.
							var capturedImgField = field;
							var capturedImgEntityId = entityId;
							builder.OpenElement(5, "button");
							builder.AddAttribute(6, "type", "button");
							builder.AddAttribute(7, "class", "rennedex-lp-img-from-lib-btn");
							builder.AddAttribute(8, "onclick", EventCallback.Factory.Create(this, () =>
							{
								// The library callback applies the chosen URL through
								// OnFieldChanged, so it joins the same undo merging, and then asks
								// for a re-render.
								OpenImageLibrary("prop-field", (url) =>
								{
									OnFieldChanged(capturedImgField, url);
									StateHasChanged();
								});
							}));
							// image-icon SVG
							builder.AddMarkupContent(9, "<svg viewBox=\"0 0 16 16\" width=\"12\" height=\"12\" style=\"margin-right:4px\"><path d=\"M2 3h12v10H2z\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"/><circle cx=\"5.5\" cy=\"6.5\" r=\"1.2\" fill=\"currentColor\"/><path d=\"M2 11l3-3 2 2 3-4 4 5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.2\" stroke-linejoin=\"round\"/></svg>From Library");
							builder.CloseElement(); // button

							// "Create" / "Edit" opens the image editor with this field pre-wired.
							// The label reads "Edit" when the field already holds an image URL.
							builder.OpenElement(13, "button");
							builder.AddAttribute(14, "type", "button");
							builder.AddAttribute(15, "class", "rennedex-lp-img-from-lib-btn");
							builder.AddAttribute(16, "title", string.IsNullOrWhiteSpace(capturedImgField.Value) ? "Create image…" : "Edit image…");
							builder.AddAttribute(17, "onclick", EventCallback.Factory.Create(this, () =>
							{
								return OpenImageEditorForEntity(capturedImgEntityId, capturedImgField.Key);
							}));
							builder.AddMarkupContent(18, "<svg viewBox=\"0 0 16 16\" width=\"12\" height=\"12\" style=\"margin-right:4px\"><path d=\"M11.5 1.5l3 3-9 9H2.5v-3l9-9z\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\" stroke-linejoin=\"round\"/><path d=\"M9.5 3.5l3 3\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"/></svg>");
							builder.AddContent(19, string.IsNullOrWhiteSpace(capturedImgField.Value) ? "Create" : "Edit");
							builder.CloseElement(); // button
						}
						// The preview URL is attribute-encoded before it is placed into the raw
						// img markup.
						if (!string.IsNullOrWhiteSpace(field.Value))
						{
							builder.OpenElement(10, "div");
							builder.AddAttribute(11, "class", "rennedex-lp-image-preview");
							builder.AddMarkupContent(12, "<img src=\"" + System.Web.HttpUtility.HtmlAttributeEncode(field.Value) + "\" alt=\"Preview\" />");
							builder.CloseElement();
						}
						break;

					case LandingPageFieldType.Link:
						builder.OpenComponent<RennedexTextInput>(0);
						builder.AddAttribute(1, "Value", field.Value);
						builder.AddAttribute(2, "Placeholder", field.Placeholder ?? "https://...");
						builder.AddAttribute(3, "Disabled", ReadOnly);
						builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, (string val) => OnFieldChanged(field, val)));
						builder.CloseComponent();
						break;

					case LandingPageFieldType.Color:
						builder.OpenComponent<RennedexColorSelector>(0);
						builder.AddAttribute(1, "Value", field.Value);
						builder.AddAttribute(2, "ShowAlpha", true);
						builder.AddAttribute(3, "Disabled", ReadOnly);
						builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, (string val) => OnFieldChanged(field, val)));
						if (_paletteColorList != null)
							builder.AddAttribute(5, "PaletteColors", _paletteColorList);
						builder.CloseComponent();
						break;

					case LandingPageFieldType.Number:
						// A field gets a slider only when it has a Max; Min defaults to 0 and Step
						// to 1. Fields without a Max get a free numeric input.
						if (field.Max.HasValue)
						{
							// Use slider with editable value label
							double currentVal = int.TryParse(field.Value, out var iv) ? iv : (field.Min ?? 0);
							builder.OpenComponent<RennedexSlider>(0);
							builder.AddAttribute(1, "Min", (double)(field.Min ?? 0));
							builder.AddAttribute(2, "Max", (double)field.Max.Value);
							builder.AddAttribute(3, "Step", (double)(field.Step ?? 1));
							builder.AddAttribute(4, "Value", currentVal);
							builder.AddAttribute(5, "Disabled", ReadOnly);
							builder.AddAttribute(6, "ShowValue", true);
							builder.AddAttribute(7, "ShowLabels", true);
							builder.AddAttribute(8, "ValueFormat", "0");
							builder.AddAttribute(9, "Size", RennedexComponentSize.Small);
							// Slider output is rounded to an integer string, so 7.6 is stored as
							// "8".
							builder.AddAttribute(10, "OnValueChanged", EventCallback.Factory.Create<double>(this, (double v) => OnFieldChanged(field, ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture))));
							builder.CloseComponent();
						}
						else
						{
							// Plain number input for unbounded numbers
							builder.OpenComponent<RennedexNumericInput>(0);
							// Unbounded numbers are stored with the invariant culture, so 1.5 is
							// saved as "1.5" whatever the UI culture.
							builder.AddAttribute(1, "Value", ParseDecimal(field.Value));
							builder.AddAttribute(2, "Disabled", ReadOnly);
							builder.AddAttribute(3, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal val) => OnFieldChanged(field, val.ToString(CultureInfo.InvariantCulture))));
							builder.CloseComponent();
						}
						break;

					case LandingPageFieldType.Dropdown:
						var items = field.DropdownOptions ?? new List<string>();
						// If this is an alignment dropdown (Left/Center/Right), render icon buttons instead
						if (items.Count == 3 && items[0].Equals("Left", StringComparison.OrdinalIgnoreCase)
						    && items[1].Equals("Center", StringComparison.OrdinalIgnoreCase)
						    && items[2].Equals("Right", StringComparison.OrdinalIgnoreCase))
						{
							builder.AddContent(0, RenderAlignmentIconGroup(field));
						}
						else
						{
							builder.OpenComponent<RennedexDropdown>(0);
							builder.AddAttribute(1, "Items", items);
							builder.AddAttribute(2, "Value", field.Value);
							builder.AddAttribute(3, "Disabled", ReadOnly);
							builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, (string val) => OnFieldChanged(field, val)));
							builder.CloseComponent();
						}
						break;
				}
			};
		}

		/// <summary>
		/// Renders a group of 3 icon buttons for Left/Center/Right alignment.
		/// </summary>
		private RenderFragment RenderAlignmentIconGroup(LandingPageField field)
		{
			return builder =>
			{
				int seq = 0;
				builder.OpenElement(seq++, "div");
				builder.AddAttribute(seq++, "class", "rennedex-lp-align-icons");

				// These three arrays run in parallel, so index i gives the stored value, tooltip
				// and icon class for one button.
				string[] vals = { "Left", "Center", "Right" };
				string[] labels = { "Align Left", "Align Center", "Align Right" };
				string[] icons = { "rennedex-lp-align-icon-left", "rennedex-lp-align-icon-center", "rennedex-lp-align-icon-right" };

				for (int i = 0; i < 3; i++)
				{
					// The value is copied into a fresh local on each pass. A handler that captured
					// i would see the final loop value, 3, and index past the end.
					var val = vals[i];
					builder.OpenElement(seq++, "button");
					builder.AddAttribute(seq++, "type", "button");
					// The active button is chosen by comparing the stored value ignoring case, so
					// a stored "center" highlights Center.
					builder.AddAttribute(seq++, "class", "rennedex-lp-align-icon-btn" + (field.Value.Equals(val, StringComparison.OrdinalIgnoreCase) ? " rennedex-lp-align-icon-active" : ""));
					builder.AddAttribute(seq++, "disabled", ReadOnly);
					builder.AddAttribute(seq++, "title", labels[i]);
					builder.AddAttribute(seq++, "onclick", EventCallback.Factory.Create(this, () => OnFieldChanged(field, val)));

					// Icon span using CSS class
					builder.OpenElement(seq++, "span");
					builder.AddAttribute(seq++, "class", "rennedex-lp-align-icon " + icons[i]);
					builder.CloseElement();

					builder.CloseElement(); // button
				}

				builder.CloseElement(); // container
			};
		}

		#endregion

		#region Component Type Icons

		/// <summary>
		/// Maps a sub-component type name to a glyph for the tree; any name not listed falls back
		/// to the box glyph.
		/// </summary>
		private string GetSubComponentIcon(string subComponentType)
		{
			return subComponentType switch
			{
				"FeatureCard" => "⚡",
				"TestimonialCard" => "💬",
				"PricingTier" => "💰",
				"CarouselItem" => "🖼",
				"Button" => "🔗",
				"Text" => "T",
				"Grid" => "▦",
				_ => "📦",
			};
		}

		/// <summary>
		/// Covers both section types and sub-component palette entries, so one palette can show
		/// either kind; unlisted types get the box glyph.
		/// </summary>
		private static string GetPaletteIcon(LandingPageComponentType type)
		{
			return type switch
			{
				LandingPageComponentType.Header => "⭐",
				LandingPageComponentType.Features => "✨",
				LandingPageComponentType.Content => "✏",
				LandingPageComponentType.ImageText => "🖼",
				LandingPageComponentType.Testimonials => "💬",
				LandingPageComponentType.Pricing => "💰",
				LandingPageComponentType.Contact => "✉",
				LandingPageComponentType.Footer => "━",
				LandingPageComponentType.Carousel => "🎞",
				LandingPageComponentType.Custom => "⚙",
				// SubComponent palette entries
				LandingPageComponentType.FeatureCard => "⚡",
				LandingPageComponentType.TestimonialCard => "💬",
				LandingPageComponentType.PricingTier => "💰",
				LandingPageComponentType.CarouselItem => "🖼",
				LandingPageComponentType.Button => "🔗",
				LandingPageComponentType.Text => "T",
				LandingPageComponentType.Image => "🖼",
				LandingPageComponentType.Grid => "▦",
				_ => "📦",
			};
		}

		/// <summary>
		/// Returns true if the palette item being dragged can be dropped into the currently selected component.
		/// </summary>
		private bool IsSubComponentDropTarget(LandingPageComponentDescriptor desc)
		{
			// The checks run in this order: with nothing selected, the answer is false even for
			// items with no required parent. An item with no ValidParentType fits anywhere. A
			// selected section must match the required type. A selected sub-component is judged by
			// its section's type, so a FeatureCard needing Features is accepted while a card
			// inside a Features section is selected.
			if (_selectedComponentId == null) return false;

			// Check if selected is a section whose SectionType matches
			var selectedSection = _doc.Sections.FirstOrDefault(s => s.Id == _selectedComponentId);
			if (desc.ValidParentType == null) return true; // fits anywhere (atomic)
			if (selectedSection != null)
				return selectedSection.SectionType == desc.ValidParentType;

			// Check if selected is a sub-component within a section — allow nested containers
			foreach (var sec in _doc.Sections)
			{
				var sub = sec.SubComponents.FirstOrDefault(sc => sc.Id == _selectedComponentId);
				if (sub != null)
					// Only the section parent's type matters — nested containers are allowed
					return sec.SectionType == desc.ValidParentType;
			}
			return false;
		}

		#endregion

		#region Structural Mutations

		private void AddSectionFromPalette(LandingPageComponentType type)
		{
			if (ReadOnly) return;
			// The new Order is one more than the highest existing Order, not the count. For
			// example, orders 0, 1 and 5 give 6.
			var order = _doc.Sections.Count > 0 ? _doc.Sections.Max(s => s.Order) + 1 : 0;
			var section = LandingPageTemplates.CreateSectionFromType(type, order);
			TranslateNewSectionLabel(section);
			foreach (var sub in section.SubComponents)
				TranslateNewSubComponentLabel(sub);
			// The insert index is the current count, so the section is appended to the list (index
			// 3 in the example above), separately from its Order value.
			var cmd = new LpAddSectionCommand(section, _doc.Sections.Count);
			_undoRedo.Execute(cmd, _doc);
			_selectedComponentId = section.Id;
			_selectedSectionId = section.Id;
			_selectedSection = section;
			// A new section is expanded in the tree only when its type came with sub-components.
			if (section.SubComponents.Count > 0)
				_expandedSections.Add(section.Id);
			NotifyDocumentChanged();
		}

		private void AddSubComponentFromPalette(LandingPageComponentType type)
		{
			if (ReadOnly) return;
			// The parent is the selected section, or else the section containing the selected
			// sub-component. With no match the call does nothing.
			var parentSection = _doc.Sections.FirstOrDefault(s => s.Id == _selectedComponentId);
			if (parentSection == null)
			{
				foreach (var sec in _doc.Sections)
				{
					if (sec.SubComponents.Any(sc => sc.Id == _selectedComponentId))
					{
						parentSection = sec;
						break;
					}
				}
			}

			if (parentSection == null) return;

			// Order follows the same rule as for sections: the highest existing sub-component
			// Order plus one, or 0 for the first.
			var order = parentSection.SubComponents.Count > 0 ? parentSection.SubComponents.Max(c => c.Order) + 1 : 0;
			var subComp = LandingPageTemplates.CreateSubComponentFromType(type, order);
			TranslateNewSubComponentLabel(subComp);
			var cmd = new LpAddSubComponentCommand(parentSection.Id, subComp);
			_undoRedo.Execute(cmd, _doc);

			// The new sub-component becomes the selection and its section is expanded;
			// _selectedSectionId and _selectedSection are left as they were.
			_expandedSections.Add(parentSection.Id);
			_selectedComponentId = subComp.Id;
			NotifyDocumentChanged();
		}

		private void OnPaletteDropOnSection(LandingPageSection targetSection)
		{
			// A dragged section is appended to the end of the page whatever section it was dropped
			// on; the target only matters for element drags.
			if (_paletteDragType == "section")
			{
				AddSectionFromPalette(_paletteDragComponentType);
			}
			else if (_paletteDragType == "element")
			{
				// The target section is made the selection first so that
				// AddSubComponentFromPalette resolves it as the parent.
				_selectedSectionId = targetSection.Id;
				_selectedSection = targetSection;
				_selectedComponentId = targetSection.Id;
				AddSubComponentFromPalette(_paletteDragComponentType);
			}
			// The drag type is reset after every drop, including when it matched neither kind.
			_paletteDragType = null;
		}

		#endregion
	}
}
