/*
 * One editable input on a section or sub-component: a lookup Key, a label, a field type and a
 * string Value. Placeholder, dropdown options and numeric bounds are optional and default to null.
 */
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools
{
    public class LandingPageField
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public LandingPageFieldType FieldType { get; set; }
        public string Value { get; set; } = "";
        public string? Placeholder { get; set; }
        public List<string>? DropdownOptions { get; set; }
        public int? Min { get; set; }
        public int? Max { get; set; }
        public int? Step { get; set; }
    }
}
