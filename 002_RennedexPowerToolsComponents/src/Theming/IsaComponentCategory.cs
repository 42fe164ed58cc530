namespace Rennedex.PowerTools.Components.Theming
{
	/// <summary>
	/// Category for organizing components in the theme builder UI.
	/// </summary>
	public enum IsaComponentCategory
	{
		/// <summary>
		/// Being first, Forms has value zero and is this enum's default.
		/// </summary>
		Forms,
		Layout,
		Display,
		Navigation,
		Feedback,
		Inputs,
		Selection,
		DateInput,
		Progress,
		Image,
		Tools,
		AI,
		Charts
	}
}
