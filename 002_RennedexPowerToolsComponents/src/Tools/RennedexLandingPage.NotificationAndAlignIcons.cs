/*
 * Shows a short-lived notification and renders a three-button alignment picker for a landing-page
 * field. ShowNotification sets the message, re-renders, then schedules a three-second clear that
 * is dropped if _cts is cancelled. The picker highlights the button matching the field's value and
 * sends the clicked value to OnFieldChanged.
 */
using Rennedex.PowerTools.Blazor;
using Rennedex.PowerTools.Blazor.Common.Configuration.Runtime;
using Rennedex.PowerTools.Blazor.Common.Hosting.Configuration;
using Rennedex.PowerTools.Blazor.Services;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using System.Text.Json;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    private void ShowNotification(string message)
    {
        _notificationMessage = message;
        StateHasChanged();
        // The token ties the pending clear to _cts. Cancelling it makes Task.Delay throw, so the
        // clear step never runs.
        var token = _cts.Token;
        _ = Task.Run(async () =>
        {
            await Task.Delay(3000, token);
            // InvokeAsync moves the reset back onto the component's dispatcher, because
            // StateHasChanged must not be called from the thread-pool thread that Task.Run uses.
            await InvokeAsync(() =>
            {
                _notificationMessage = null;
                StateHasChanged();
            });
        });
    }

    private RenderFragment RenderAlignmentIconGroup(LandingPageField @field) => builder =>
    {
        // A null value counts as Left. Both sides are lowercased, so a stored "CENTER" still
        // lights the Center button.
        var current = (@field.Value ?? "Left").ToLower();

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rennedex-lp-prop-icongroup");
        // Base sequences 10, 20 and 30 leave room for each button's offsets +1 to +6 (up to 36),
        // so sequence numbers stay unique and stable across renders.
        AddAlignButton(10, "Left", "Align left",
            "<line x1=\"1\" y1=\"3\" x2=\"15\" y2=\"3\" stroke=\"currentColor\" stroke-width=\"1.5\"/><line x1=\"1\" y1=\"7\" x2=\"10\" y2=\"7\" stroke=\"currentColor\" stroke-width=\"1.5\"/><line x1=\"1\" y1=\"11\" x2=\"13\" y2=\"11\" stroke=\"currentColor\" stroke-width=\"1.5\"/>");
        AddAlignButton(20, "Center", "Center",
            "<line x1=\"1\" y1=\"3\" x2=\"15\" y2=\"3\" stroke=\"currentColor\" stroke-width=\"1.5\"/><line x1=\"3\" y1=\"7\" x2=\"13\" y2=\"7\" stroke=\"currentColor\" stroke-width=\"1.5\"/><line x1=\"2\" y1=\"11\" x2=\"14\" y2=\"11\" stroke=\"currentColor\" stroke-width=\"1.5\"/>");
        AddAlignButton(30, "Right", "Align right",
            "<line x1=\"1\" y1=\"3\" x2=\"15\" y2=\"3\" stroke=\"currentColor\" stroke-width=\"1.5\"/><line x1=\"6\" y1=\"7\" x2=\"15\" y2=\"7\" stroke=\"currentColor\" stroke-width=\"1.5\"/><line x1=\"3\" y1=\"11\" x2=\"15\" y2=\"11\" stroke=\"currentColor\" stroke-width=\"1.5\"/>");
        builder.CloseElement();

        void AddAlignButton(int baseSeq, string value, string title, string svgInner)
        {
            var isActive = current == value.ToLower();
            builder.OpenElement(baseSeq, "button");
            builder.AddAttribute(baseSeq + 1, "type", "button");
            builder.AddAttribute(baseSeq + 2, "class", "rennedex-lp-fmt-btn" + (isActive ? " rennedex-lp-fmt-btn-active" : ""));
            builder.AddAttribute(baseSeq + 3, "title", title);
            builder.AddAttribute(baseSeq + 4, "disabled", ReadOnly);
            // The callback sends the capitalized value, such as "Right", not the lowercased form
            // used for matching.
            builder.AddAttribute(baseSeq + 5, "onclick", EventCallback.Factory.Create(this, () => { OnFieldChanged(@field, value); }));
            builder.AddMarkupContent(baseSeq + 6, "<svg viewBox=\"0 0 16 16\" width=\"13\" height=\"13\">" + svgInner + "</svg>");
            builder.CloseElement();
        }
    };
}
