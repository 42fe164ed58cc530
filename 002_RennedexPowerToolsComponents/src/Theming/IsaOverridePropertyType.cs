namespace Rennedex.PowerTools.Components.Theming
{
	/// <summary>
	/// The type of CSS value an override property accepts.
	/// </summary>
	public enum IsaOverridePropertyType
	{
		/// <summary>
		/// Being first, Text has value zero and is this enum's default.
		/// </summary>
		Text,
		Color,
		Size,
		Composite,
		BackgroundColor,
		ColorAlpha
	}
}
