using System;

namespace Rennedex.PowerTools.Components.Theming
{
	/// <summary>
	/// Describes a CSS property that can be overridden for a component.
	/// </summary>
	public record IsaOverridableProperty(
		string CssProperty,
		string DisplayLabel,
		IsaOverridePropertyType Type,
		string DefaultValue,
		string? TargetSelector = null,
		string? ActualCssProperty = null
	);
}
