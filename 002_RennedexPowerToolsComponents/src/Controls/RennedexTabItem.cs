using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Rennedex.PowerTools.Components.Controls
{
    public class RennedexTabItem : ComponentBase, IDisposable
    {
        [Parameter] public string Text { get; set; } = string.Empty;
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public bool Visible { get; set; } = true;
        [Parameter] public RenderFragment? Icon { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter] public string CssClass { get; set; } = string.Empty;

        [CascadingParameter] public RennedexTab? Parent { get; set; }

        protected override void OnInitialized()
        {
            // Without an enclosing RennedexTab this does nothing and the item never appears.
            // Registration order sets the tab's index.
            Parent?.AddTab(this);
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Registration-only. No DOM markup — RennedexTab renders Text, Icon
            // and ChildContent itself.
        }

        void IDisposable.Dispose()
        {
            // Removing the item also re-clamps the parent's active index.
            Parent?.RemoveTab(this);
        }
    }
}
