using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Rennedex.PowerTools.Components.Tools;
using static Rennedex.PowerTools.Tests.Tools.ServerMonitorHubTests;

namespace Rennedex.PowerTools.Tests.Tools;

public sealed class TerminalHubTests : BunitContext
{
    /// <summary>
    /// A process counts as running when its /proc cmdline holds the marker, with NUL separators
    /// read as spaces. Entries that vanish or can't be read mid-scan count as no match.
    /// </summary>
    private static bool Running(string marker) =>
        Directory.EnumerateDirectories("/proc").Any(d =>
        {
            try { return File.ReadAllText(Path.Combine(d, "cmdline")).Replace('\0', ' ').Contains(marker); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });

    [Fact]
    public async Task HubClient_CreatesASession_SendsInput_Resizes_Destroys_AndLosesItsShellsOnDisconnect()
    {
        await using var host = await StartHost();
        var client = new HubConnectionBuilder().WithUrl(host.Urls.First() + "/rennedex-terminalhub").Build();
        var output = new ConcurrentDictionary<string, string>();
        // Output for each session id is appended in arrival order. Handlers can run concurrently,
        // hence the concurrent dictionary.
        client.On<string, string>("ReceiveOutput", (id, data) => output.AddOrUpdate(id, data, (_, old) => old + data));
        await client.StartAsync();
        string Of(string id) => output.GetValueOrDefault(id, "");

        var shells = await client.InvokeAsync<JsonElement>("GetServerShellOptions");
        Assert.Contains(shells.EnumerateArray(), o => o.GetProperty("value").GetString() == "/bin/sh" && o.GetProperty("label").GetString() == "/bin/sh");
        Assert.False(await client.InvokeAsync<bool>("GetServerHasConPty"));

        await client.InvokeAsync("CreateSession", "other", "/usr/bin/env");
        // A shell missing from the offered list gets a refusal message on that session's output.
        await WaitUntil(() => Of("other").Contains("not offered"));

        await client.InvokeAsync("CreateSession", "t1", "/bin/sh");
        // The '' splits the word, so only the shell's result contains "hithere", not the echoed
        // input.
        await client.InvokeAsync("SendInput", "t1", "echo hi''there\n");
        await WaitUntil(() => Of("t1").Contains("hithere\r\n"));
        await client.InvokeAsync("ResizeSession", "t1", 120, 40);
        // The new size reaches the tty a moment later, so stty is asked until it sees it.
        await WaitUntil(async () =>
        {
            await client.InvokeAsync("SendInput", "t1", "stty size\n");
            await Task.Delay(300);
            return Of("t1").Contains("40 120");
        });

        await client.InvokeAsync("DestroySession", "t1");
        // Input to a destroyed session must produce nothing.
        await client.InvokeAsync("SendInput", "t1", "echo still''here\n");
        await Task.Delay(500);
        Assert.DoesNotContain("stillhere", Of("t1"));

        // The random argument keeps the marker from matching any other process.
        var marker = $"sleep {Random.Shared.Next(100000, 999999)}";
        await client.InvokeAsync("CreateSession", "t2", "/bin/sh");
        await client.InvokeAsync("SendInput", "t2", marker + "\n");
        await WaitUntil(() => Running(marker));
        await client.DisposeAsync();
        // Dropping the connection must end the session's shell and its child processes.
        await WaitUntil(() => !Running(marker));
    }

    [Fact]
    public async Task ComponentInHubMode_GetsANewShellAfterAReconnect()
    {
        var module = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexTerminalClient.js");
        JSInterop.Mode = JSRuntimeMode.Loose;
        TerminalTests.ReturnTerminalSize(module, 90, 25);
        SetRendererInfo(new RendererInfo("WebAssembly", true));
        var host = await StartHost();
        var url = host.Urls.First();

        var cut = Render<RennedexTerminalClient>(p => p.Add(t => t.HubUrl, url + "/rennedex-terminalhub").Add(t => t.Shell, "/bin/sh"));
        var id = cut.WaitForElement(".rennedex-terminal-container", TimeSpan.FromSeconds(10)).Id;
        Task Type(string text) => cut.InvokeAsync(() => cut.Instance.OnTerminalInput(id, text));
        await WaitUntil(() => TerminalTests.Output(module, id).Contains("# "));
        // The hub sizes the terminal just after the shell starts, so the first stty may still see the old size.
        await WaitUntil(async () =>
        {
            await Type("stty size\r");
            await Task.Delay(300);
            return TerminalTests.Output(module, id).Contains("25 90");
        });

        await host.StopAsync();
        await host.DisposeAsync();
        // The same URL lets the component's connection find the hub again.
        await using var again = await StartHost(url);
        await WaitUntil(async () =>
        {
            // Until the connection is back, input is refused.
            try { await Type("echo a''gain\r"); } catch (InvalidOperationException) { }
            await Task.Delay(300);
            return TerminalTests.Output(module, id).Contains("again\r\n");
        }, Reconnect);
    }
}
