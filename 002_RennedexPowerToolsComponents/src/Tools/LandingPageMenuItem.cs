/*
 * A menu entry with a label, icon, link kind, link target or linked component Id, and an Order
 * value. Each new item gets a fresh Guid Id without hyphens.
 */
using System;

namespace Rennedex.PowerTools.Components.Tools
{
    public class LandingPageMenuItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Label { get; set; } = "Item";
        public string Icon { get; set; } = "";
        public MenuLinkType LinkType { get; set; }
        public string LinkTarget { get; set; } = "";
        public string LinkedComponentId { get; set; } = "";
        public int Order { get; set; }
    }
}
