namespace Rennedex.PowerTools.Components.Theming
{
	/// <summary>
	/// Metadata about a framework component for the theme builder UI.
	/// </summary>
	public record IsaThemeComponentInfo(
		string Name,
		string DisplayName,
		IsaComponentCategory Category,
		string[] CssSelectors,
		IsaOverridableProperty[] OverridableProperties,
		IsaThemePreset[]? ThemePresets = null
	);
}
