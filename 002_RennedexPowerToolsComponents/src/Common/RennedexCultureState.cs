using System.ComponentModel;
using Rennedex.PowerTools.Components.Controls;

namespace Rennedex.PowerTools.Components.Common;

/// <summary>
/// Scoped (per-component-tree) culture state. Holds current culture code,
/// separator overrides, and provides T() translation lookup.
/// </summary>
public sealed class RennedexCultureState : INotifyPropertyChanged
{
    /// <summary>
    /// Shared by all instances. The base name must match the embedded resx resource or every lookup
    /// falls back to the key.
    /// </summary>
    private static readonly System.Resources.ResourceManager _resourceManager =
        new("Rennedex.PowerTools.Components.Common.Resources.RennedexTranslations",
            typeof(RennedexCultureState).Assembly);

    private string? _cultureCodeOverride;
    private string? _decimalSeparatorOverride;
    private string? _thousandsSeparatorOverride;
    private string _currentCulture = "en-US";

    /// <summary>
    /// The current culture code (e.g. "en-US", "hr-HR").
    /// </summary>
    public string CurrentCulture => _currentCulture;

    /// <summary>
    /// If set, overrides the decimal separator regardless of culture.
    /// </summary>
    public string? DecimalSeparatorOverride
    {
        get => _decimalSeparatorOverride;
        set
        {
            // Separator changes raise PropertyChanged only, never CultureChanged.
            if (_decimalSeparatorOverride == value) return;
            _decimalSeparatorOverride = value;
            RaisePropertyChanged(nameof(DecimalSeparatorOverride));
        }
    }

    /// <summary>
    /// If set, overrides the thousands separator regardless of culture.
    /// </summary>
    public string? ThousandsSeparatorOverride
    {
        get => _thousandsSeparatorOverride;
        set
        {
            if (_thousandsSeparatorOverride == value) return;
            _thousandsSeparatorOverride = value;
            RaisePropertyChanged(nameof(ThousandsSeparatorOverride));
        }
    }

    /// <summary>
    /// Sets a culture override that locks the app to a specific culture.
    /// When set, auto-translate is ignored. When null/empty, auto-translate takes over.
    /// </summary>
    public void SetCultureCodeOverride(string? cultureCode)
    {
        // Clearing the override unlocks but keeps the current culture. An unsupported code still
        // locks while leaving the culture unchanged.
        if (_cultureCodeOverride == cultureCode) return;
        _cultureCodeOverride = cultureCode;

        // If a culture override is set, update the current culture
        if (!string.IsNullOrEmpty(cultureCode) && RennedexCulture.IsSupported(cultureCode))
        {
            // Bypasses the lock check, since this override is the lock.
            SetCurrentCultureInternal(cultureCode);
        }
    }

    /// <summary>
    /// Gets whether a culture override is currently locked.
    /// </summary>
    public bool IsCultureLocked => !string.IsNullOrEmpty(_cultureCodeOverride);

    /// <summary>
    /// Sets the current culture (if not locked by an override).
    /// Skipped when culture is locked via CultureCodeOverride.
    /// </summary>
    public void SetCurrentCulture(string culture)
    {
        // Ignored without notice while an override is set.
        if (IsCultureLocked) return;
        SetCurrentCultureInternal(culture);
    }

    private void SetCurrentCultureInternal(string culture)
    {
        // No validation here. An unknown name is accepted and later makes GetCultureInfo fall back
        // to the invariant culture.
        if (_currentCulture == culture) return;
        _currentCulture = culture;
        RaisePropertyChanged(nameof(CurrentCulture));
        CultureChanged?.Invoke();
    }

    /// <summary>
    /// Builds the CultureInfo to use for formatting, applying separator overrides.
    /// </summary>
    public System.Globalization.CultureInfo GetCultureInfo()
    {
        try
        {
            // The cached instance is read-only, so its NumberFormat must not be modified.
            // Overrides go on the clone below.
            var baseCulture = System.Globalization.CultureInfo.GetCultureInfo(_currentCulture);

            // If no overrides, return the base culture directly (avoids allocation)
            if (string.IsNullOrEmpty(DecimalSeparatorOverride) &&
                string.IsNullOrEmpty(ThousandsSeparatorOverride))
            {
                return baseCulture;
            }

            var clone = (System.Globalization.CultureInfo)baseCulture.Clone();
            if (!string.IsNullOrEmpty(DecimalSeparatorOverride))
            {
                // Number and currency separators change; percent separators keep the culture's
                // values.
                clone.NumberFormat.NumberDecimalSeparator = DecimalSeparatorOverride;
                clone.NumberFormat.CurrencyDecimalSeparator = DecimalSeparatorOverride;
            }
            if (!string.IsNullOrEmpty(ThousandsSeparatorOverride))
            {
                clone.NumberFormat.NumberGroupSeparator = ThousandsSeparatorOverride;
                clone.NumberFormat.CurrencyGroupSeparator = ThousandsSeparatorOverride;
            }
            return clone;
        }
        catch
        {
            // Unknown culture names end up here, which also makes T() look up resources for the
            // invariant culture.
            return System.Globalization.CultureInfo.InvariantCulture;
        }
    }

    /// <summary>
    /// Looks up a translation key in the embedded resx files for the current culture.
    /// Returns the original key if no translation is found.
    /// </summary>
    public string T(string key)
    {
        try
        {
            var culture = GetCultureInfo();
            // ResourceManager falls back through parent cultures to the neutral resources; null
            // means the key is missing everywhere.
            var value = _resourceManager.GetString(key, culture);
            return value ?? key;
        }
        catch
        {
            return key;
        }
    }

    /// <summary>
    /// Looks up a parameterized translation key and applies string.Format.
    /// Format: key like "ValidationOutOfRange" with args providing the substitution values.
    /// </summary>
    public string T(string key, params object[] args)
    {
        try
        {
            var culture = GetCultureInfo();
            var value = _resourceManager.GetString(key, culture);
            if (value == null) return key;
            // Placeholders beyond the supplied args make Format throw, and the catch then returns
            // the key.
            return string.Format(culture, value, args);
        }
        catch
        {
            return key;
        }
    }

    public event Action? CultureChanged;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void RaisePropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
