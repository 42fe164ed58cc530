using System;
using System.Collections.Generic;
using System.Linq;

namespace Rennedex.PowerTools.Components.Tools
{
    // A sub-component is an embeddable, self-contained content block that lives inside a
    // parent LandingPageSection (Single) or LandingPageCellSettings-driven Cell (Column3).
    // It carries the same visibility / padding / background / tracking contract as a
    // Section but currently exposes only the properties the gallery cataloging needs:
    //   - Visibility        (IsVisible + IsEditorHidden)
    //   - Margin + Padding  (Vertical / Horizontal)
    //   - Tracking ID + observation marker for the future tracking subsystem
    //   - Type-specific fields (markdown text, media URL, etc.)
    //   - Optional image-effect overlay (image-carrying types only):
    //     ImageSettings - same LandingPageImageSettings used by ColumnImage cells,
    //       keyed by field key (e.g. "image", "media")
    public class LandingPageSubComponent
    {
        /// <summary>
        /// Cells point at their parent through ParentSubComponentId, so changing a parent's Id
        /// detaches all of its Cells.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// A free string rather than an enum, so a misspelled type is not caught at compile time.
        /// </summary>
        public string SubComponentType { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>
        /// Starts at 0 like CellIndex. Items added without an explicit Order therefore share the
        /// same value.
        /// </summary>
        public int Order { get; set; }
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// Kept separate from IsVisible. Each flag is stored on its own, and setting one does not
        /// change the other.
        /// </summary>
        public bool IsEditorHidden { get; set; } = false;
        /// <summary>
        /// Starts empty, never null. ImageSettings and field-keyed lookups use these Field.Key
        /// values.
        /// </summary>
        public List<LandingPageField> Fields { get; set; } = new();

        // Optional per-image effect overlays (Speed-Editing Image effect dropdown).
        // Keyed by field key; an entry is created the first time a user picks an effect
        // on a corresponding image field, and cleared (along with the entry) when the user
        // resets to "None" or deletes the image. Sub-components without any image field
        // never populate this map.
        public Dictionary<string, LandingPageImageSettings>? ImageSettings { get; set; }

        // The Id of the parent Single sub-component that owns every Cell in this Column3
        // group as children. Null on Single sub-components (they aren't inside a group).
        // When the user hovers a Cell, the editor resolves the parent through this Id and
        // presents the parent's toolbar - the parent's "selection area" visually extends
        // across the whole group, mirroring how a Section's toolbar extends across its Cells.
        public string? ParentSubComponentId { get; set; }

        // Zero-based position inside the parent Single's Column3 group (0, 1, 2).
        // Drives the rendering target cell in the Preview and Export.
        public int CellIndex { get; set; }

        // Per-cell Display / JustifyContent overrides, keyed by CellIndex.
        // Populated only on Cell sub-components (parent Single returns null from CellModel
        // so it never sees its own entry). Empty strings inherit from the parent.
        public Dictionary<int, LandingPageCellSettings>? CellSettings { get; set; }

        // Margin + padding properties consumed by the editor's master-sync selection
        // toolbar (slider + left/right highlight). Defaults to zero because the sub-component
        // editor doesn't currently render simple +/- controls for these (the Sidebar's Width
        // Style fields cover the same intent for finer per-cell control).
        public int MarginVertical { get; set; }
        /// <summary>
        /// For MediaText this is also the gutter between the image and text columns.
        /// </summary>
        public int MarginHorizontal { get; set; }
        /// <summary>
        /// Defaults to zero, like the margins, so a new sub-component adds no spacing of its own.
        /// </summary>
        public int PaddingVertical { get; set; }
        public int PaddingHorizontal { get; set; }

        // Picture / PictureGallery only: fixed image render size, in CSS pixels.
        // 0 = default (Picture 300, galleries fill their grid cells). Applied Preview + Export.
        public int ImageWidthPx { get; set; }
        /// <summary>
        /// 0 means default size. With ImageLockScale on and an 800×600 image, setting ImageWidthPx
        /// to 400 drives this to 300.
        /// </summary>
        public int ImageHeightPx { get; set; }
        // Picture / PictureGallery: edit-time lock between width and height.
        // On = changing one drives the other at the image's native aspect ratio.
        public bool ImageLockScale { get; set; } = true;

        // Hidden observer: fires observeTracking(userId, trackingId, state) when the element
        // enters/leaves the viewport, with no UI feedback. Path B in the snippet generator.
        public string TrackingId { get; set; } = "";

        // Code observer: fires elementObserved(trackingId, state). Selecting the dropdown
        // value auto-populates TrackingId with "observation-" prefix - user still edits the
        // actual code-function name itself. Path A in the snippet generator.
        public string ObservationTracking { get; set; } = "";
    }
}
