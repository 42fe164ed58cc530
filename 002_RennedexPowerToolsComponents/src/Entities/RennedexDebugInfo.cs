namespace Rennedex.PowerTools.Entities;

/// <summary>
/// One Key: Value line of the debug window (<c>RennedexFeedbackComponent</c>).
/// </summary>
public class RennedexDebugInfo
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
