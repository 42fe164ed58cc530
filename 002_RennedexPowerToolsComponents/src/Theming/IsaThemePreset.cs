using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Theming
{
	/// <summary>
	/// A named set of CSS property overrides representing a theme preset for a component.
	/// </summary>
	public record IsaThemePreset(
		string Name,
		string DisplayName,
		Dictionary<string, string> Values
	);
}
