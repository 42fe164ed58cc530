/*
 * Delays showing the popup preview by three seconds after a hover begins. A newer call, or a
 * cancel on the shared token source, stops the wait so the popup does not appear.
 */
using Rennedex.PowerTools.Blazor.ServerMonitor.Models;
using Rennedex.PowerTools.Blazor.ServerMonitor;
using Rennedex.PowerTools.Components.Controls;
using Rennedex.PowerTools.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Rennedex.PowerTools.Components.Tools
{
	public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
	{
		// Deferred hover-preview: shows the popup after a pause over the
		// trigger button.
		private async Task StartPopupHoverDelayAsync()
		{
			// Cancelling the previous source lets only the latest hover reach ShowPopupPreview, so
			// each new hover restarts the three-second wait.
			_popupHoverCts?.Cancel();
			_popupHoverCts = new CancellationTokenSource();
			var token = _popupHoverCts.Token;
			try
			{
				await Task.Delay(3000, token);
			}
			catch (TaskCanceledException)
			{
				return;
			}

			if (!token.IsCancellationRequested)
			{
				await InvokeAsync(() => ShowPopupPreview());
			}
		}
	}
}
