namespace Rennedex.PowerTools.Ai.Abstractions;

/// <summary>
/// One kind of AI work. The name (ToString) is used in storage keys and sent to JS.
/// </summary>
public enum AiCapability
{
    Text,
    Vision,
    ImageGen
}

/// <summary>
/// A set of <see cref="AiCapability"/> values, e.g. the capabilities a panel offers.
/// </summary>
[Flags]
public enum AiCapabilities
{
    None = 0,
    Text = 1,
    Vision = 2,
    ImageGen = 4,
    All = Text | Vision | ImageGen
}
