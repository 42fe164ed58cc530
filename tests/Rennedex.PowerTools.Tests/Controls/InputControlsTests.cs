using System.Globalization;
using System.Text.Json;
using Rennedex.PowerTools.Components.Controls;

namespace Rennedex.PowerTools.Tests.Controls;

/// <summary>
/// The controls through their elements' events: each test raises what the element sends
/// (HandleCore* with the element's detail) and reads what the component makes of it.
/// </summary>
public class InputControlsTests : BunitContext
{
    private readonly BunitJSModuleInterop _bridge;

    public InputControlsTests()
    {
        // Loose mode lets the controls call scripts that were not set up.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The bridge module records each setProps call, so tests can read what was pushed to an
        // element.
        _bridge = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexCoreBridge.js");
    }

    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Argument 1 of setProps is the JSON of the properties pushed to the element.
    /// </summary>
    private string LastProps() => (string)_bridge.Invocations["setProps"].Last().Arguments[1]!;

    [Fact]
    public async Task CheckBoxSwitchAndChip_ReportTheirState_AndTheSwitchPushesChecked()
    {
        bool? boxValue = null, clicked = null;
        var box = Render<RennedexCheckBox>(p => p
            .Add(c => c.ValueChanged, v => boxValue = v)
            .Add(c => c.OnClick, v => clicked = v));
        // One change event raises both ValueChanged and OnClick with the checked state.
        await box.InvokeAsync(() => box.Instance.HandleCoreChange(Json("""{"checked":true}""")));
        Assert.Equal((true, true), (boxValue, clicked));

        bool? switchValue = null;
        var toggle = Render<RennedexSwitch>(p => p.Add(s => s.Value, false).Add(s => s.ValueChanged, v => switchValue = v));
        // A new Value from the host is pushed to the element as {"checked":true}.
        toggle.Render(p => p.Add(s => s.Value, true));
        Assert.Equal("""{"checked":true}""", LastProps());
        await toggle.InvokeAsync(() => toggle.Instance.HandleCoreChange(Json("""{"checked":false}""")));
        Assert.False(switchValue);

        bool? selected = null;
        var closed = false;
        var chip = Render<RennedexChip>(p => p
            .Add(c => c.Text, "Red")
            .Add(c => c.Closable, true)
            .Add(c => c.SelectedChanged, v => selected = v)
            .Add(c => c.OnClose, () => closed = true));
        await chip.InvokeAsync(() => chip.Instance.HandleCoreChange(Json("""{"selected":true}""")));
        // Closing is a separate event from selecting, and it raises OnClose.
        await chip.InvokeAsync(() => chip.Instance.HandleCoreClose(Json("{}")));
        Assert.Equal((true, true), (selected, closed));
    }

    [Fact]
    public async Task ColorSelector_TakesThePickedColour()
    {
        string? value = null, selected = null;
        var cut = Render<RennedexColorSelector>(p => p
            .Add(c => c.ValueChanged, v => value = v)
            .Add(c => c.OnColorSelected, v => selected = v));
        await cut.InvokeAsync(() => cut.Instance.HandleCoreChange(Json("""{"value":"#ff8800"}""")));
        Assert.Equal(("#ff8800", "#ff8800"), (value, selected));
    }

    [Fact]
    public async Task DateAndTimeSelectors_SendTheirLimits_AndTakeThePickedValues()
    {
        DateTime? date = null;
        var day = Render<RennedexDateSelector>(p => p
            .Add(d => d.Min, new DateTime(2026, 12, 4))
            .Add(d => d.Max, new DateTime(2026, 12, 24))
            .Add(d => d.ValueChanged, v => date = v));
        var element = day.Find("rennedex-date-selector");
        // Limits reach the element as yyyy-MM-dd attributes.
        Assert.Equal(("2026-12-04", "2026-12-24"), (element.GetAttribute("min"), element.GetAttribute("max")));
        await day.InvokeAsync(() => day.Instance.HandleCoreChange(Json("""{"value":"2026-12-20"}""")));
        Assert.Equal(new DateTime(2026, 12, 20), date);

        DateTime? start = null, end = null;
        var ranges = 0;
        var range = Render<RennedexDateRangeSelector>(p => p
            .Add(r => r.StartDateChanged, v => start = v)
            .Add(r => r.EndDateChanged, v => end = v)
            .Add(r => r.OnRangeSelected, () => ranges++));
        await range.InvokeAsync(() => range.Instance.HandleCoreChange(Json("""{"value":{"start":"2026-12-10","end":""}}""")));
        // A range with only a start raises no OnRangeSelected.
        Assert.Equal(0, ranges);
        await range.InvokeAsync(() => range.Instance.HandleCoreChange(Json("""{"value":{"start":"2026-12-10","end":"2026-12-12"}}""")));
        // Both ends raise OnRangeSelected once and report each end separately.
        Assert.Equal((new DateTime(2026, 12, 10), new DateTime(2026, 12, 12), 1), (start, end, ranges));

        DateTime? dateTime = null;
        var when = Render<RennedexDateTimeSelector>(p => p
            .Add(d => d.MinHour, 8)
            .Add(d => d.MaxHour, 18)
            .Add(d => d.HoursNotAvailable, [12, 13])
            .Add(d => d.ValueChanged, v => dateTime = v));
        // Unavailable hours are joined by commas with no spaces.
        Assert.Equal("12,13", when.Find("rennedex-date-time-selector").GetAttribute("hours-not-available"));
        // The element sends a date and time without seconds, so seconds are 0.
        await when.InvokeAsync(() => when.Instance.HandleCoreChange(Json("""{"value":"2026-12-20T09:15"}""")));
        Assert.Equal(new DateTime(2026, 12, 20, 9, 15, 0), dateTime);

        TimeSpan? time = null;
        var clock = Render<RennedexTimeSelector>(p => p
            .Add(t => t.Min, new TimeSpan(9, 0, 0))
            .Add(t => t.Max, new TimeSpan(17, 30, 0))
            .Add(t => t.Use24HourFormat, false)
            .Add(t => t.ValueChanged, v => time = v));
        var timeElement = clock.Find("rennedex-time-selector");
        // Times are sent as HH:mm and the flag as lower-case "false".
        Assert.Equal(("09:00", "17:30", "false"), (timeElement.GetAttribute("min"), timeElement.GetAttribute("max"), timeElement.GetAttribute("use24-hour-format")));
        await clock.InvokeAsync(() => clock.Instance.HandleCoreChange(Json("""{"value":"14:30"}""")));
        Assert.Equal(new TimeSpan(14, 30, 0), time);
    }

    [Fact]
    public async Task DropdownAndMultiSelect_PushItemsBeforeTheValue_AndTakeTheChoice()
    {
        string? fruit = null;
        var dropdown = Render<RennedexDropdown>(p => p
            .Add(d => d.Items, ["Apple", "Banana"])
            .Add(d => d.Value, "Apple")
            .Add(d => d.ValueChanged, v => fruit = v));
        var pushed = _bridge.Invocations["setProps"].Select(i => (string)i.Arguments[1]!).ToList();
        // The items must be pushed before the value, so the element already has them when the
        // value arrives.
        Assert.True(pushed.FindIndex(j => j.Contains("\"items\"")) < pushed.FindIndex(j => j.Contains("\"value\"")));
        await dropdown.InvokeAsync(() => dropdown.Instance.HandleCoreChange(Json("""{"value":"Banana"}""")));
        Assert.Equal("Banana", fruit);

        List<string>? basket = null;
        var multi = Render<RennedexMultiSelect>(p => p
            .Add(m => m.Items, ["Apple", "Banana", "Pear"])
            .Add(m => m.MaxSelections, 2)
            .Add(m => m.ValueChanged, v => basket = v));
        // MaxSelections reaches the element as an attribute.
        Assert.Equal("2", multi.Find("rennedex-multi-select").GetAttribute("max-selections"));
        await multi.InvokeAsync(() => multi.Instance.HandleCoreChange(Json("""{"value":["Apple","Pear"]}""")));
        Assert.Equal(["Apple", "Pear"], basket);
    }

    [Fact]
    public async Task NumericInput_ShowsItsMessageAtOnce_TakesFilterIntegerMode_AndFormatsByCulture()
    {
        var amount = Render<RennedexNumericInput>(p => p
            .Add(n => n.MinValue, 0m)
            .Add(n => n.MaxValue, 1000m)
            .Add(n => n.ShowFormattedPreview, true)
            .Add(n => n.Culture, CultureInfo.GetCultureInfo("tr-TR")));
        await amount.InvokeAsync(() => amount.Instance.HandleCoreChange(Json("""{"value":1500}""")));
        // 1500 is above MaxValue 1000. The message shows right after the change.
        Assert.Equal("Value must be at most 1000.", amount.Find(".rennedex-numeric-input-validation-message").TextContent.Trim());
        await amount.InvokeAsync(() => amount.Instance.HandleCoreChange(Json("""{"value":999.5}""")));
        Assert.Empty(amount.FindAll(".rennedex-numeric-input-validation-message"));
        // tr-TR writes a comma as the decimal separator, and the preview shows two decimals: 999.5
        // becomes "999,50".
        Assert.Contains("999,50", amount.Find(".rennedex-numeric-input-preview").TextContent);

        var count = Render<RennedexNumericInput>(p => p
            .Add(n => n.Validation, NumericValidation.IntegerOnly)
            .Add(n => n.ShowFormattedPreview, true)
            .Add(n => n.Culture, CultureInfo.InvariantCulture));
        // IntegerOnly refuses 2.5 with a message rather than rounding it.
        await count.InvokeAsync(() => count.Instance.HandleCoreChange(Json("""{"value":2.5}""")));
        Assert.Equal("Value must be a whole number.", count.Find(".rennedex-numeric-input-validation-message").TextContent.Trim());
        await count.InvokeAsync(() => count.Instance.HandleCoreChange(Json("""{"value":1234}""")));
        Assert.Contains("1,234", count.Find(".rennedex-numeric-input-preview").TextContent);
        // In integer mode the preview keeps the group separator but shows no decimals.
        Assert.DoesNotContain("1,234.00", count.Find(".rennedex-numeric-input-preview").TextContent);
    }

    [Fact]
    public async Task TextInput_ValidatesEmailAndPassword_AndShowsOrHidesThePassword()
    {
        var email = Render<RennedexTextInput>(p => p.Add(t => t.Validation, TextValidation.EmailValidation));
        await email.InvokeAsync(() => email.Instance.HandleCoreInput(Json("""{"value":"bad@"}""")));
        // "bad@" has no domain, so the email message is shown; a full address clears it.
        Assert.Contains("Please enter a valid email address.", email.Markup);
        await email.InvokeAsync(() => email.Instance.HandleCoreInput(Json("""{"value":"ann@example.com"}""")));
        Assert.DoesNotContain("Please enter a valid email address.", email.Markup);

        var password = Render<RennedexTextInput>(p => p
            .Add(t => t.IsPassword, true)
            .Add(t => t.Validation, TextValidation.PasswordValidation)
            .Add(t => t.MinLength, 6));
        await password.InvokeAsync(() => password.Instance.HandleCoreInput(Json("""{"value":"abc"}""")));
        // Three characters against MinLength 6 show the length message.
        Assert.Contains("Minimum 6 characters required.", password.Markup);
        await password.InvokeAsync(() => password.Instance.HandleCoreInput(Json("""{"value":"secret1"}""")));
        // The plain input holds the repeated password and must match the value from the element.
        password.Find("input").Input("secret2");
        Assert.Contains("Passwords do not match.", password.Markup);
        password.Find("input").Input("secret1");
        Assert.DoesNotContain("Passwords do not match.", password.Markup);

        Assert.Equal("password", password.Find("rennedex-text-input").GetAttribute("type"));
        // The toggle changes the element's type, so the password is shown as plain text.
        password.Find(".rennedex-password-toggle").Click();
        Assert.Equal("text", password.Find("rennedex-text-input").GetAttribute("type"));
    }

    [Fact]
    public async Task SliderAndRating_ReportValues_TheRangeKeepsItsGap_AndReadOnlyIgnoresInput()
    {
        double? volume = null;
        var single = Render<RennedexSlider>(p => p.Add(s => s.ValueChanged, v => volume = v));
        await single.InvokeAsync(() => single.Instance.HandleCoreInput(Json("""{"value":42}""")));
        Assert.Equal(42, volume);

        double low = 100, high = 300;
        var range = Render<RennedexSlider>(p => p
            .Add(s => s.Range, true).Add(s => s.Max, 500).Add(s => s.MinGap, 50)
            .Add(s => s.ValueLow, low).Add(s => s.ValueHigh, high)
            .Add(s => s.ValueLowChanged, v => low = v));
        // With MinGap 50, a low of 280 against a high of 300 is pushed back to 300 − 50 = 250.
        await range.InvokeAsync(() => range.Instance.HandleCoreInput(Json("""{"value":{"low":280,"high":300}}""")));
        // The low value is fed back as two-way binding would do.
        range.Render(p => p.Add(s => s.ValueLow, low));
        Assert.Equal("250", range.Find("rennedex-slider").GetAttribute("value-low"));

        double? stars = null;
        var rating = Render<RennedexRating>(p => p.Add(r => r.Precision, RennedexRatingPrecision.Half).Add(r => r.ValueChanged, v => stars = v));
        // Half precision keeps 3.5 as it is.
        await rating.InvokeAsync(() => rating.Instance.HandleCoreChange(Json("""{"value":3.5}""")));
        Assert.Equal(3.5, stars);

        stars = null;
        var readOnly = Render<RennedexRating>(p => p.Add(r => r.Value, 3.5).Add(r => r.ReadOnly, true).Add(r => r.ValueChanged, v => stars = v));
        // ReadOnly ignores change events, so ValueChanged is never raised.
        await readOnly.InvokeAsync(() => readOnly.Instance.HandleCoreChange(Json("""{"value":1}""")));
        Assert.Null(stars);
    }
}
