namespace Rennedex.PowerTools.Components.Theming
{
	/// <summary>
	/// Metadata about a framework component for the theme builder UI.
	/// </summary>
	public record IsaThemeComponentInfo(
		string BlazorComponentName,
		string DisplayName,
		IsaComponentCategory Category,
		string[] TargetSelectors,
		IsaOverridableProperty[] Properties,
		IsaThemePreset[]? Presets = null
	)
	{
		public string Name => BlazorComponentName;
		public string[] CssSelectors => TargetSelectors;
		public IsaOverridableProperty[] OverridableProperties => Properties;
	}
}
