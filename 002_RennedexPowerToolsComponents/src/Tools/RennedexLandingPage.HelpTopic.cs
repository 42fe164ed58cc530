/*
 * Gives the landing page component a private set of help topics, usable only inside that class.
 */
using Rennedex.PowerTools.Blazor.ServerMonitor;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Diagnostics.CodeAnalysis;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Shortcuts is listed first, so an unset HelpTopic field or default(HelpTopic) equals
    /// Shortcuts.
    /// </summary>
    private enum HelpTopic { Shortcuts, BusinessPage, Gdpr, Recruiting }
}
