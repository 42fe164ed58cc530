using Microsoft.AspNetCore.Components;

namespace Rennedex.PowerTools.Components.Common;

/// <summary>
/// Base class for components that opt into responsive layout. Receives the
/// cascading RennedexDeviceClass; subclasses use the ResponsiveClass
/// helper, which returns a modifier class for the active device class.
///
/// Components that don't need responsive behavior continue to inherit
/// ComponentBase — only opt in by deriving from this class.
/// </summary>
public abstract class RennedexResponsiveComponentBase : ComponentBase
{
    /// <summary>
    /// The name must match the cascading value's Name, or DeviceClass stays null and Desktop
    /// applies.
    /// </summary>
    [CascadingParameter(Name = "RennedexDeviceClass")]
    public RennedexDeviceClass? DeviceClass { get; set; }

    /// <summary>
    /// Effective device class — falls back to Desktop when no cascading value
    /// is supplied (so app authors can drop a control somewhere without
    /// wrapping). Note this default applies even on tablets and phones.
    /// </summary>
    protected RennedexDeviceClass EffectiveDeviceClass =>
        DeviceClass ?? RennedexDeviceClass.Desktop;

    protected bool IsDesktop => EffectiveDeviceClass == RennedexDeviceClass.Desktop;
    protected bool IsTablet => EffectiveDeviceClass == RennedexDeviceClass.Tablet;
    protected bool IsMobile => EffectiveDeviceClass == RennedexDeviceClass.Mobile;

    /// <summary>
    /// Any value other than Desktop counts here. ResponsiveClass still returns "" for values other
    /// than Mobile and Tablet.
    /// </summary>
    protected bool IsTabletOrMobile => !IsDesktop;

    /// <summary>
    /// Optional prefix applied to modifier classes. By default, returns
    /// null so <see cref="ResponsiveClass"/> yields nothing — derived
    /// components override this to opt in. Example:
    /// "isa-input" -> ResponsiveClass returns "isa-input--tablet" on tablet.
    /// </summary>
    protected virtual string? ResponsiveModifierPrefix => null;

    /// <summary>
    /// CSS class for the active device class (e.g. "isa-input--tablet").
    /// Returns empty string on Desktop or when ResponsiveModifierPrefix is
    /// not overridden.
    /// </summary>
    protected string ResponsiveClass =>
        ResponsiveModifierPrefix is null
            ? string.Empty
            : EffectiveDeviceClass switch
            {
                RennedexDeviceClass.Mobile => $"{ResponsiveModifierPrefix}--mobile",
                RennedexDeviceClass.Tablet => $"{ResponsiveModifierPrefix}--tablet",
                _ => string.Empty,
            };
}
