/*
 * Builds the render fragment for a list of landing-page sub-components in Order. Hidden items are
 * skipped unless in Edit mode. Text, Grid and Image items each become one div, and each run of
 * consecutive Buttons shares one row. A grid cell finds its children in the section's full
 * sub-component list by parent id and cell index, then renders them by calling this method again.
 * Edit mode adds drag handles, drop handlers on cells, column resize handles and cell hints; View
 * mode wires popup open and close clicks. Most settings are strings read through GetSubFieldValue,
 * with defaults filled in where a field is missing.
 */
using Rennedex.PowerTools.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Web;

namespace Rennedex.PowerTools.Components.Tools
{
	public partial class RennedexLandingPage
	{
		/// <summary>
		/// subComps is the list drawn at this level; section supplies the full pool that grid cells
		/// search for their own children.
		/// </summary>
		private RenderFragment RenderSubComponentsList(LandingPageSection section, List<LandingPageSubComponent> subComps) => builder =>
		{
			// Only render visible sub-components. Callers pass either the top-level items or one
			// grid cell's children.
			var visible = subComps
				.Where(sc => sc.IsVisible || Mode == LandingPageMode.Edit)
				.OrderBy(sc => sc.Order)
				.ToList();

			// The visibility filter runs only here, so a grid cell whose children are all hidden
			// in View mode still renders its own empty cell div.
			if (visible.Count == 0)
				return;

			// Sequence numbers start at 0 in every fragment, including nested cell fragments, and
			// advance once per frame or attribute that is actually added.
			int currentSeq = 0;

			// i advances inside each branch rather than in the loop header, because the Button
			// branch consumes a whole run of items at once.
			for (var i = 0; i < visible.Count;)
			{
				var sc = visible[i];

				// Text sub-component
				if (sc.SubComponentType == "Text")
				{
					var content = GetSubFieldValue(sc, "content") ?? "";
					var alignment = GetSubFieldValue(sc, "alignment")?.ToLower() ?? "left";
					var cssClass = GetSubFieldValue(sc, "css_class") ?? "";
					// Flags count as set only for the exact string "True"; a missing value, "true"
					// or anything else leaves them off.
					var bold = GetSubFieldValue(sc, "text_bold") == "True";
					var italic = GetSubFieldValue(sc, "text_italic") == "True";
					var underline = GetSubFieldValue(sc, "text_underline") == "True";
					var shadowEnabled = GetSubFieldValue(sc, "shadow_enabled") == "True";
					// Alignment "right" becomes margin-left:auto;margin-right:0, which pushes the
					// block right; any value other than center or right falls back to left.
					var horizontalAlignment = alignment switch
					{
						"center" => "margin-left:auto;margin-right:auto",
						"right" => "margin-left:auto;margin-right:0",
						_ => "margin-left:0;margin-right:auto"
					};
					var textAlign = alignment switch
					{
						"center" => "text-align:center",
						"right" => "text-align:right",
						_ => "text-align:left"
					};
					// For alignment "center" this begins
					// "text-align:center;margin-left:auto;margin-right:auto", and
					// BuildSpacingStyle's output is appended with no separator.
					var style = $"{textAlign};{horizontalAlignment}{BuildSpacingStyle(sc)}";
					if (shadowEnabled)
					{
						var shadowX = GetSubFieldValue(sc, "shadow_x") ?? "0";
						var shadowY = GetSubFieldValue(sc, "shadow_y") ?? "2";
						var shadowBlur = GetSubFieldValue(sc, "shadow_blur") ?? "4";
						var shadowColor = GetSubFieldValue(sc, "shadow_color") ?? "#000000";
						// With every shadow field missing this appends ";text-shadow:0px 2px 4px
						// #000000"; stored values are inserted as given.
						style += $";text-shadow:{shadowX}px {shadowY}px {shadowBlur}px {shadowColor}";
					}
					// Example: bold and italic set with css_class "hero" gives
					// "rennedex-lp-text-block rennedex-lp-text-bold rennedex-lp-text-italic hero".
					var className = "rennedex-lp-text-block" +
						(bold ? " rennedex-lp-text-bold" : "") +
						(italic ? " rennedex-lp-text-italic" : "") +
						(underline ? " rennedex-lp-text-underline" : "") +
						(string.IsNullOrWhiteSpace(cssClass) ? "" : $" {cssClass}");

					builder.OpenElement(currentSeq++, "div");
					builder.AddAttribute(currentSeq++, "class", className);
					builder.AddAttribute(currentSeq++, "style", style);
					builder.AddAttribute(currentSeq++, "data-subcomponent-id", sc.Id);
					builder.AddAttribute(currentSeq++, "data-tracking-id", sc.TrackingId);
					// Names the field whose value fills this div, matching the "content" key read
					// above.
					builder.AddAttribute(currentSeq++, "data-field-key", "content");
					if (Mode == LandingPageMode.Edit)
					{
						builder.AddMarkupContent(currentSeq++, DragHandleMarkup);
					}
					// The stored content is added as raw markup, not encoded, so any HTML in it
					// renders as elements.
					builder.AddMarkupContent(currentSeq++, content);
					builder.CloseElement();
					i++;
					continue;
				}

				// Grid sub-component
				if (sc.SubComponentType == "Grid")
				{
					var columns = GetSubFieldValue(sc, "columns") ?? "2";
					var rows = GetSubFieldValue(sc, "rows") ?? "1";
					var colWidths = GetSubFieldValue(sc, "column_widths") ?? "";
					var gap = GetSubFieldValue(sc, "gap") ?? "1";
					var width = GetSubFieldValue(sc, "width") ?? "100";
					// The default "Center" is lowercased to match the switch below, so grids
					// default to centred while Text and Button default to left.
					var gridAlignment = (GetSubFieldValue(sc, "alignment") ?? "Center").ToLower();
					// Borders are on unless the stored value is exactly "False", so a missing
					// value shows borders.
					var showBorders = GetSubFieldValue(sc, "show_borders") != "False";
					var cssClass = GetSubFieldValue(sc, "css_class") ?? "";

					int colCount, rowCount;
					// Both counts are clamped to 1..12: "20" gives 12, "0" gives 1, and
					// unparseable text gives the defaults 2 and 1.
					colCount = int.TryParse(columns, out var cc) ? Math.Max(1, Math.Min(12, cc)) : 2;
					rowCount = int.TryParse(rows, out var rc) ? Math.Max(1, Math.Min(12, rc)) : 1;

					// Parse column_widths (percentages summing to 100); fall back to
					// equal widths if the stored value is missing or malformed.
					var colPcts = colWidths.Split(',', StringSplitOptions.RemoveEmptyEntries)
						.Select(s => double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0d)
						.Where(v => v > 0)
						.ToList();
					List<double> gridPcts;
					// Stored widths are used only when the number of positive entries equals
					// colCount. Entries that fail to parse become 0 and are dropped, so "50,x,50"
					// for three columns falls back to equal widths.
					if (colPcts.Count == colCount)
					{
						gridPcts = colPcts;
						var totalPct = gridPcts.Sum();
						// Sums off by more than 0.5 are rescaled to 100: "30,30" sums to 60 and
						// becomes 50,50, while "33.3,33.3,33.3" (99.9) is kept.
						if (totalPct > 0 && Math.Abs(totalPct - 100) > 0.5)
						{
							gridPcts = gridPcts.Select(p => p * 100.0 / totalPct).ToList();
						}
					}
					else
					{
						// Three columns give 33.333… each, written as "33.33fr" below.
						gridPcts = Enumerable.Repeat(100d / colCount, colCount).ToList();
					}
					// Values are formatted with the invariant culture, so a comma-decimal locale
					// cannot break the CSS; as fr units they act as ratios of the space left after
					// gaps.
					var gridTemplate = string.Join(" ", gridPcts.Select(p => $"{p.ToString("0.##", CultureInfo.InvariantCulture)}fr"));

					var horizontalAlignment = gridAlignment switch
					{
						"center" => "margin-left:auto;margin-right:auto",
						"right" => "margin-left:auto;margin-right:0",
						_ => "margin-left:0;margin-right:auto"
					};

					// Only whole numbers are accepted: "2" gives 2rem, while "1.5" fails and gives
					// 1rem. width is inserted as a percentage without parsing.
					var gapValue = int.TryParse(gap, out var gapInt) ? $"{gapInt}rem" : "1rem";
					// position:relative is added only when resize handles will be rendered below,
					// under the same condition.
					var resizeHandleCss = Mode == LandingPageMode.Edit && colCount > 1
						? "position:relative;"
						: "";
					var style = $"{resizeHandleCss}display:grid;grid-template-columns:{gridTemplate};gap:{gapValue};width:{width}%;{horizontalAlignment}";

					var className = "rennedex-lp-grid-block" +
						(showBorders ? " rennedex-lp-grid-borders" : "") +
						(string.IsNullOrWhiteSpace(cssClass) ? "" : $" {cssClass}");

					builder.OpenElement(currentSeq++, "div");
					builder.AddAttribute(currentSeq++, "class", className);
					builder.AddAttribute(currentSeq++, "style", style);
					builder.AddAttribute(currentSeq++, "data-subcomponent-id", sc.Id);
					builder.AddAttribute(currentSeq++, "data-tracking-id", sc.TrackingId);
					if (Mode == LandingPageMode.Edit && colCount > 1)
					{
						builder.AddAttribute(currentSeq++, "data-grid-resize", "true");
					}
					if (Mode == LandingPageMode.Edit)
					{
						builder.AddMarkupContent(currentSeq++, DragHandleMarkup);
					}

					// Cells: only (columns x rows) slots render; any extra chain
					// entries whose cell_index falls outside the grid are ignored.
					var totalSlots = colCount * rowCount;
					// There are colCount × rowCount cells, and CSS grid places them row by row:
					// with 3 columns, index 4 is row 2, column 2.
					for (var ci = 0; ci < totalSlots; ci++)
					{
						// Children come from section.SubComponents, not subComps, so a cell
						// collects every item in the section whose parent is this grid and whose
						// CellIndex matches.
						var cellChildren = section.SubComponents
							.Where(x => x.ParentSubComponentId == sc.Id && x.CellIndex == ci)
							.OrderBy(x => x.Order)
							.ToList();

						// ci is a single variable shared across for-loop iterations, so these
						// per-iteration copies keep each drop callback bound to its own cell.
						var capturedSec = section;
						var capturedGridId = sc.Id;
						var capturedCellIdx = ci;

						// Cells are marked as drop targets only while _paletteDragType equals
						// "element".
						var canDrop = Mode == LandingPageMode.Edit && _paletteDragType == "element";
						var cellCss = (cellChildren.Count > 0 ? "rennedex-lp-grid-cell rennedex-lp-grid-cell-filled" : "rennedex-lp-grid-cell");
						if (canDrop)
						{
							cellCss += " rennedex-lp-grid-cell-droptarget";
						}

						builder.OpenElement(currentSeq++, "div");
						builder.AddAttribute(currentSeq++, "class", cellCss);
						builder.AddAttribute(currentSeq++, "data-grid-id", sc.Id);
						builder.AddAttribute(currentSeq++, "data-cell-index", ci.ToString(CultureInfo.InvariantCulture));
						// When PeekCellSettings returns null, or all three properties are blank,
						// no style attribute is written.
						var peekSettings = PeekCellSettings(sc, ci);
						if (peekSettings != null)
						{
							var cellStyle =
								(!string.IsNullOrWhiteSpace(peekSettings.Display) ? $"display:{peekSettings.Display};" : "")
								+ (!string.IsNullOrWhiteSpace(peekSettings.JustifyContent) ? $"justify-content:{peekSettings.JustifyContent};" : "")
								+ (!string.IsNullOrWhiteSpace(peekSettings.BackgroundColor) ? $"background-color:{peekSettings.BackgroundColor};" : "");
							if (cellStyle.Length > 0)
							{
								builder.AddAttribute(currentSeq++, "style", cellStyle);
							}
						}

						if (Mode == LandingPageMode.Edit)
						{
							// Browsers fire drop only where dragover's default was prevented, so
							// cells accept a drop only while canDrop is true, even though ondrop
							// is attached to every cell.
							builder.AddEventPreventDefaultAttribute(currentSeq++, "ondragover", canDrop);
							builder.AddAttribute(currentSeq++, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this,
								() => OnPaletteDropOnGridCell(capturedSec, capturedGridId, capturedCellIdx)));
						}

						// Empty cell hint in edit mode.
						if (Mode == LandingPageMode.Edit && cellChildren.Count == 0)
						{
							// The hint is 1-based: index 0 shows "Cell 1".
							builder.AddMarkupContent(currentSeq++, $"<span class=\"rennedex-lp-grid-cell-hint\">Cell {ci + 1}</span>");
						}

						if (cellChildren.Count > 0)
						{
							// Nested content, including grids inside cells, goes through this same
							// method with its own sequence counter.
							builder.AddContent(currentSeq++, RenderSubComponentsList(section, cellChildren));
						}

						builder.CloseElement(); // cell
					}

					if (Mode == LandingPageMode.Edit && colCount > 1)
					{
						// One handle per boundary between columns: 3 columns give handles with
						// indices 0 and 1.
						var handleCount = colCount - 1;
						for (int h = 0; h < handleCount; h++)
						{
							builder.OpenElement(currentSeq++, "div");
							builder.AddAttribute(currentSeq++, "class", "rennedex-lp-grid-resize-handle");
							builder.AddAttribute(currentSeq++, "data-handle-index", h.ToString(CultureInfo.InvariantCulture));
							builder.CloseElement();
						}
					}

					builder.CloseElement(); // grid
					i++;
					continue;
				}

				// Image sub-component
				if (sc.SubComponentType == "Image")
				{
					var src = GetSubFieldValue(sc, "src") ?? "";
					var alt = GetSubFieldValue(sc, "alt") ?? "";
					var cssClass = GetSubFieldValue(sc, "css_class") ?? "";
					var className = "rennedex-lp-image-block" +
						(string.IsNullOrWhiteSpace(cssClass) ? "" : $" {cssClass}");
					var spacingStyle = BuildSpacingStyle(sc);

					builder.OpenElement(currentSeq++, "div");
					builder.AddAttribute(currentSeq++, "class", className);
					// The style attribute is written only when BuildSpacingStyle returns
					// something.
					if (spacingStyle.Length > 0)
					{
						builder.AddAttribute(currentSeq++, "style", spacingStyle);
					}
					builder.AddAttribute(currentSeq++, "data-subcomponent-id", sc.Id);
					builder.AddAttribute(currentSeq++, "data-tracking-id", sc.TrackingId);

					if (Mode == LandingPageMode.Edit)
					{
						builder.AddMarkupContent(currentSeq++, DragHandleMarkup);
					}

					// src and alt are HTML-attribute encoded, but object_fit is inserted as given.
					// Width 200, height 0 and "cover" give style="width:200px;object-fit:cover;".
					if (!string.IsNullOrWhiteSpace(src))
					{
						var objectFit = GetSubFieldValue(sc, "object_fit");
						var imgStyleAttr = new System.Text.StringBuilder();
						if (sc.ImageWidthPx > 0) imgStyleAttr.Append($"width:{sc.ImageWidthPx}px;");
						if (sc.ImageHeightPx > 0) imgStyleAttr.Append($"height:{sc.ImageHeightPx}px;");
						if (!string.IsNullOrWhiteSpace(objectFit)) imgStyleAttr.Append($"object-fit:{objectFit};");
						var imgStyle = imgStyleAttr.Length > 0 ? $" style=\"{imgStyleAttr}\"" : "";
						builder.AddMarkupContent(currentSeq++,
							$"<img src=\"{HttpUtility.HtmlAttributeEncode(src)}\" alt=\"{HttpUtility.HtmlAttributeEncode(alt)}\" data-image-field-key=\"src\"{imgStyle} />");
					}
					else if (Mode == LandingPageMode.Edit)
					{
						// In View mode an image with no src renders an empty wrapper div.
						builder.AddMarkupContent(currentSeq++, "<div class=\"rennedex-lp-image-placeholder\">Click to set image</div>");
					}

					builder.CloseElement();
					i++;
					continue;
				}

				// Unknown sub-component types are skipped.
				if (sc.SubComponentType != "Button")
				{
					i++;
					continue;
				}

				// Button sub-component - collect all consecutive Button sub-components into a single row
				var buttonAlignment = GetSubFieldValue(sc, "alignment")?.ToLower() ?? "left";
				// The row's alignment comes from the first Button in the run only; "right" maps to
				// flex-end, and later buttons' alignment is ignored.
				var buttonJustifyContent = buttonAlignment switch
				{
					"center" => "center",
					"right" => "flex-end",
					_ => "flex-start"
				};
				builder.OpenElement(currentSeq++, "div");
				builder.AddAttribute(currentSeq++, "class", "rennedex-lp-button-row");
				builder.AddAttribute(currentSeq++, "style", $"justify-content:{buttonJustifyContent}");

				// Runs at least once because this point is reached only with a Button. It stops at
				// the first non-Button and leaves i there for the outer loop.
				while (i < visible.Count && visible[i].SubComponentType == "Button")
				{
					var btnSc = visible[i];
					var btnLinkType = GetSubFieldValue(btnSc, "link_type");
					var btnPageSlug = GetSubFieldValue(btnSc, "link_page_slug");
					var btnLinkUrl = GetSubFieldValue(btnSc, "link_url");
					var openInNewTab = GetSubFieldValue(btnSc, "open_in_new_tab") == "True";
					var animatedBorder = GetSubFieldValue(btnSc, "animated_border") == "True";
					var buttonBaseColor = GetSubFieldValue(btnSc, "base_color");
					var buttonFontColor = GetSubFieldValue(btnSc, "font_color");
					var cssClass = GetSubFieldValue(btnSc, "css_class");
					var icon = GetSubFieldValue(btnSc, "icon");
					var variant = ParseEnum(GetSubFieldValue(btnSc, "variant"), RennedexButtonVariant.Filled);
					var size = ParseEnum(GetSubFieldValue(btnSc, "size"), RennedexComponentSize.Medium);
					var textStyle = ParseEnum(GetSubFieldValue(btnSc, "text_style"), RennedexButtonTextStyle.Normal);
					var iconPosition = ParseEnum(GetSubFieldValue(btnSc, "icon_position"), RennedexButtonIconPosition.Left);
					var animationMode = ParseEnum(GetSubFieldValue(btnSc, "animation_mode"), RennedexButtonAnimationMode.Circle);
					// Only Page links are checked for a popup target; a matching slug opens a
					// popup instead of navigating.
					var popupTarget = btnLinkType == "Page" ? FindPopupTargetDoc(btnPageSlug) : null;

					// Determine href based on link type
					string href;
					if (btnLinkType == "Page" && popupTarget == null)
					{
						// Look up the real slug for cross-landing-page links.
						href = ResolvePageLink(btnPageSlug);
					}
					else if (btnLinkType == "Page")
					{
						// Popup targets open via an onclick handler; the rendered href is a no-op.
						href = "javascript:void(0)";
					}
					else if (btnLinkType == "Anchor")
					{
						// Anchor links start with '#' (e.g. "#sec-42")
						href = !string.IsNullOrWhiteSpace(btnLinkUrl) ? (btnLinkUrl.StartsWith("#") ? btnLinkUrl : "#" + btnLinkUrl) : "#";
					}
					else if (btnLinkType == "JavaScript")
					{
						// JavaScript links start with 'javascript:'
						href = "javascript:" + (!string.IsNullOrWhiteSpace(btnLinkUrl) ? btnLinkUrl : "void(0)");
					}
					else if (btnLinkType == "ClosePopup")
					{
						// Close-popup buttons use an onclick handler; the rendered href is a no-op.
						href = "javascript:void(0)";
					}
					else
					{
						// External links
						href = btnLinkUrl;
					}

					// The real link is rendered in every mode, so an export taken in Edit mode keeps it; the
					// browser module stops link clicks on the canvas while editing.
					var renderedHref = href;

					builder.OpenElement(currentSeq++, "div");
					builder.AddAttribute(currentSeq++, "data-subcomponent-id", btnSc.Id);
					builder.AddAttribute(currentSeq++, "data-tracking-id", btnSc.TrackingId);
					if (popupTarget != null)
					{
						// The popup slug is written in every mode, while the click handler below
						// is attached only in View mode.
						builder.AddAttribute(currentSeq++, "data-popup-target", btnPageSlug ?? "");
					}
					// In Edit mode neither popup handler is attached, so clicking these buttons on
					// the canvas does not open or close a popup.
					if (popupTarget != null && Mode == LandingPageMode.View)
					{
						var capturedTarget = popupTarget;
						builder.AddAttribute(currentSeq++, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPopupPreview(capturedTarget)));
					}
					else if (btnLinkType == "ClosePopup" && Mode == LandingPageMode.View)
					{
						builder.AddAttribute(currentSeq++, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs _) => ClosePopupPreview()));
					}
					var wrapperSpacing = BuildSpacingStyle(btnSc);
					if (wrapperSpacing.Length > 0)
					{
						builder.AddAttribute(currentSeq++, "style", wrapperSpacing);
					}
					if (Mode == LandingPageMode.Edit)
					{
						builder.AddMarkupContent(currentSeq++, DragHandleMarkup);
					}
					// Every button renders as an HTTP link, with the href computed above.
					builder.OpenComponent<RennedexButton>(currentSeq++);
					builder.AddAttribute(currentSeq++, nameof(RennedexButton.Mode), RennedexButtonMode.HttpLink);
					builder.AddAttribute(currentSeq++, nameof(RennedexButton.Text), GetSubFieldValue(btnSc, "text"));
					builder.AddAttribute(currentSeq++, nameof(RennedexButton.Href), renderedHref);
					builder.AddAttribute(currentSeq++, nameof(RennedexButton.OpenInNewTab), openInNewTab);
					builder.AddAttribute(currentSeq++, nameof(RennedexButton.Variant), variant);
					builder.AddAttribute(currentSeq++, nameof(RennedexButton.Size), size);
					builder.AddAttribute(currentSeq++, nameof(RennedexButton.TextStyle), textStyle);
					builder.AddAttribute(currentSeq++, nameof(RennedexButton.IconPosition), iconPosition);
					builder.AddAttribute(currentSeq++, nameof(RennedexButton.AnimatedBorder), animatedBorder);
					builder.AddAttribute(currentSeq++, nameof(RennedexButton.AnimationMode), animationMode);
					// Optional parameters are passed only when non-empty, so RennedexButton keeps
					// its own value for any that are not set.
					if (!string.IsNullOrEmpty(icon))
					{
						builder.AddAttribute(currentSeq++, nameof(RennedexButton.Icon), icon);
					}
					if (!string.IsNullOrEmpty(buttonBaseColor))
					{
						builder.AddAttribute(currentSeq++, nameof(RennedexButton.ButtonBaseColor), buttonBaseColor);
					}
					if (!string.IsNullOrEmpty(buttonFontColor))
					{
						builder.AddAttribute(currentSeq++, nameof(RennedexButton.ButtonFontColor), buttonFontColor);
					}
					if (!string.IsNullOrEmpty(cssClass))
					{
						builder.AddAttribute(currentSeq++, nameof(RennedexButton.CssClass), cssClass);
					}
					builder.CloseComponent();
					builder.CloseElement();
					i++;
				}
				// The row closes after the whole run; i was already advanced inside the while
				// loop.
				builder.CloseElement(); // Close button row
			}
		};
	}
}
