namespace Rennedex.PowerTools.Components.Animation;

/// <summary>Patterns of <see cref="RennedexBackground"/>; the element receives the name in lower case.</summary>
public enum RennedexBackgroundStyle { Circles, Bubbles, Waves, Aurora, Noise, Snow }

/// <summary>How a background image fills the element; FollowScroll moves it at ParallaxSpeed as the page scrolls.</summary>
public enum RennedexBackgroundImageBehavior { Cover, Contain, Repeat, FollowScroll }

/// <summary>Where a lightning strike landed and how many sparks it threw.</summary>
public class RennedexLightningSparkEventArgs
{
    public double X { get; set; }
    public double Y { get; set; }
    public int SparkCount { get; set; }
}
