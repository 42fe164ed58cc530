namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// Icon class names for the two icon fonts the library ships (Bootstrap Icons, Font Awesome). The
/// landing page's icon picker lists every const string here by reflection.
/// </summary>
public static class RennedexIcons
{
    /// <summary>
    /// Each value is the whole class list for a button's Icon: the font's base class followed by
    /// the glyph class. The button puts rennedex-button-icon in front.
    /// </summary>
    public static class Bootstrap
    {
        /// <summary>
        /// Every const here is listed in the picker, so adding a const is enough to offer a new
        /// icon. A static field that is not const would not be listed.
        /// </summary>
        public const string Star = "bi bi-star";
        public const string Heart = "bi bi-heart";
        public const string Check = "bi bi-check-circle";
        public const string Lightning = "bi bi-lightning";
        public const string Shield = "bi bi-shield-check";
        public const string Rocket = "bi bi-rocket";
        public const string People = "bi bi-people";
        public const string Person = "bi bi-person";
        public const string Gear = "bi bi-gear";
        public const string Globe = "bi bi-globe";
        public const string Envelope = "bi bi-envelope";
        public const string Telephone = "bi bi-telephone";
        public const string GeoAlt = "bi bi-geo-alt";
        public const string Clock = "bi bi-clock";
        public const string Calendar = "bi bi-calendar";
        public const string Image = "bi bi-image";
        public const string Film = "bi bi-film";
        public const string ChatQuote = "bi bi-chat-quote";
        public const string CurrencyDollar = "bi bi-currency-dollar";
        public const string Cart = "bi bi-cart";
        public const string Tag = "bi bi-tag";
        public const string Link = "bi bi-link-45deg";
        public const string Download = "bi bi-download";
        public const string ArrowRight = "bi bi-arrow-right";
        public const string EmojiSmile = "bi bi-emoji-smile";
        public const string Trophy = "bi bi-trophy";
        public const string GraphUp = "bi bi-graph-up";
        public const string Lock = "bi bi-lock";
    }

    /// <summary>
    /// The two sets do not mirror each other. The same subject has different names (Lightning and
    /// Bolt, People and Users), and Film and EmojiSmile exist only under Bootstrap.
    /// </summary>
    public static class FontAwesome
    {
        public const string Star = "fa-solid fa-star";
        public const string Heart = "fa-solid fa-heart";
        public const string Check = "fa-solid fa-circle-check";
        public const string Bolt = "fa-solid fa-bolt";
        public const string Shield = "fa-solid fa-shield-halved";
        public const string Rocket = "fa-solid fa-rocket";
        public const string Users = "fa-solid fa-users";
        public const string User = "fa-solid fa-user";
        public const string Gear = "fa-solid fa-gear";
        public const string Globe = "fa-solid fa-globe";
        public const string Envelope = "fa-solid fa-envelope";
        public const string Phone = "fa-solid fa-phone";
        public const string LocationDot = "fa-solid fa-location-dot";
        public const string Clock = "fa-solid fa-clock";
        public const string Calendar = "fa-solid fa-calendar";
        public const string Image = "fa-solid fa-image";
        public const string Quote = "fa-solid fa-quote-left";
        public const string Dollar = "fa-solid fa-dollar-sign";
        public const string Cart = "fa-solid fa-cart-shopping";
        public const string Tag = "fa-solid fa-tag";
        public const string Link = "fa-solid fa-link";
        public const string Download = "fa-solid fa-download";
        public const string ArrowRight = "fa-solid fa-arrow-right";
        public const string Trophy = "fa-solid fa-trophy";
        public const string ChartLine = "fa-solid fa-chart-line";
        public const string Lock = "fa-solid fa-lock";
    }
}
