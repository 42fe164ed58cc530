/*
 * Tests the terminal component with bUnit against a mocked JavaScript module, where
 * `createTerminal` always reports 100 columns by 30 rows. Each test renders the component and
 * finds the id of its visible container. It feeds keystrokes through `OnTerminalInput` and reads
 * the screen back by joining the `writeOutput` calls made for that id. The tests poll with
 * `WaitUntil` because shell output and session callbacks arrive asynchronously. They cover a real
 * shell in server mode, the sandbox, tabs and themes, and the floating, collapsed and disabled
 * states.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Rennedex.PowerTools.Components.Tools;

using static Rennedex.PowerTools.Tests.Tools.ServerMonitorHubTests;

namespace Rennedex.PowerTools.Tests.Tools;

public sealed class TerminalTests : BunitContext
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly BunitJSModuleInterop _module;

    public TerminalTests()
    {
        // In loose mode any module call without a setup returns a default value instead of failing
        // the test.
        JSInterop.Mode = JSRuntimeMode.Loose;
        _module = JSInterop.SetupModule("./_content/Rennedex.PowerTools.Blazor/js/rennedexTerminalClient.js");
        // With 100 columns and 30 rows, `stty size` in the server test prints "30 100", rows
        // first.
        ReturnTerminalSize(_module, 100, 30);
        SetRendererInfo(new RendererInfo("Server", true));
    }

    /// <summary>createTerminal answers with the component's private TerminalSize record.</summary>
    internal static void ReturnTerminalSize(BunitJSModuleInterop module, int cols, int rows)
    {
        // The record type is private, so it is found by reflection; the $$ raw string keeps single
        // braces literal, turning 100 and 30 into {"cols":100,"rows":30}.
        Controls.MapTests.Returns(module, "createTerminal", typeof(RennedexTerminalClient).GetNestedType("TerminalSize", BindingFlags.NonPublic)!,
            $$"""{"cols":{{cols}},"rows":{{rows}}}""");
    }

    /// <summary>
    /// Only writes whose first argument matches the container are kept, since several tabs or
    /// components share one module.
    /// </summary>
    internal static string Output(BunitJSModuleInterop module, string containerId) =>
        // Copied first: the shell's output keeps arriving on another thread.
        string.Concat(module.Invocations["writeOutput"].ToArray().Where(i => (string)i.Arguments[0]! == containerId).Select(i => (string)i.Arguments[1]!));

    /// <summary>
    /// Hidden tabs carry an inline style containing "none", so this selector picks the one shown
    /// container and waits for it to appear.
    /// </summary>
    private string ContainerId(IRenderedComponent<RennedexTerminalClient> cut) =>
        cut.WaitForElement(".rennedex-terminal-container:not([style*='none'])", TimeSpan.FromSeconds(10)).Id;

    [Fact]
    public async Task ServerMode_RunsARealShell_WithCtrlC_History_BlockedCommands_AndTheCommandHook()
    {
        var commands = new List<string>();
        var cut = Render<RennedexTerminalClient>(p => p
            .Add(t => t.BlockedCommands, new[] { "curl" })
            .Add(t => t.OnCommandExecuted, c => commands.Add(c)));
        var id = ContainerId(cut);
        // Input goes through `InvokeAsync` so the component handles it on the renderer's
        // dispatcher.
        Task Type(string text) => cut.InvokeAsync(() => cut.Instance.OnTerminalInput(id, text));

        // The prompt ends in '#' or '$' depending on the shell user, so either counts as ready.
        await WaitUntil(() => Output(_module, id).TrimEnd().EndsWith('#') || Output(_module, id).TrimEnd().EndsWith('$'));
        // The doubled quotes keep "hello" out of the echoed input; only the shell's own output
        // contains "hello\r\n".
        await Type("echo he''llo\r");
        await WaitUntil(() => Output(_module, id).Contains("hello\r\n"));
        await Type("stty size\r");
        await WaitUntil(() => Output(_module, id).Contains("30 100"));

        // Ctrl+C drops the half-typed line; Up brings back the last command from the shell's history.
        bool Prompted(string after) => Output(_module, id).Split(after).Last().TrimEnd() is var rest && (rest.EndsWith('#') || rest.EndsWith('$'));
        await Type("echo par''tial");
        // Without Enter, the only output is the echo of the typed characters.
        await WaitUntil(() => Output(_module, id).EndsWith("par''tial"));
        // \x03 is Ctrl+C.
        await Type("\x03");
        await WaitUntil(() => Prompted("par''tial"));
        // ESC [ A is the Up arrow; with Enter it reruns "stty size", so "30 100" must appear after
        // that command's last echo.
        await Type("\x1b[A\r");
        await WaitUntil(() => Output(_module, id).Split("stty size").Last().Contains("30 100"));
        Assert.DoesNotContain("partial\r\n", Output(_module, id));

        // "curl" is in `BlockedCommands`, so the component refuses the line before it reaches the
        // shell.
        await Type("curl http://example.invalid\r");
        await WaitUntil(() => Output(_module, id).Contains("[blocked] 'curl' is not supported"));

        // A line the shell completed (Tab) is read back from the screen, so a completed blocked command is refused too.
        var screenLine = _module.Setup<string?>("getCursorLine", _ => true);
        screenLine.SetResult("$ cur");
        await Type("cur");
        await Type("\t");
        await Type("--version");
        await WaitUntil(() => Output(_module, id).EndsWith("--version"));
        screenLine.SetResult("$ curl --version");
        await Type("\r");
        // Three pieces mean two refusals: the typed curl and the completed one.
        await WaitUntil(() => Output(_module, id).Split("[blocked] 'curl'").Length == 3);
        // Only the first two entries are compared; the Up-arrow rerun adds another.
        Assert.Equal(new[] { "echo he''llo", "stty size" }, commands.Take(2));
        Assert.DoesNotContain(commands, c => c.StartsWith("cur"));
    }

    [Fact]
    public async Task Sandbox_RunsItsOwnCommandsOnAPretendFileSystem_AndRefusesOthers()
    {
        var commands = new List<string>();
        var cut = Render<RennedexTerminalClient>(p => p
            .Add(t => t.Sandbox, true)
            .Add(t => t.OnCommandExecuted, c => commands.Add(c)));
        var id = ContainerId(cut);
        await WaitUntil(() => Output(_module, id).Contains("Sandbox mode"));

        // The final Up arrow has no Enter, so it only recalls "rm -rf /" onto the line, which is
        // why the output ends with it.
        foreach (var line in new[] { "ls\r", "cd Documents\r", "pwd\r", "cat /etc/hostname\r", "rm -rf /\r", "\x1b[A" })
            await cut.InvokeAsync(() => cut.Instance.OnTerminalInput(id, line));

        var output = Output(_module, id);
        Assert.Contains("Projects", output);
        Assert.Contains("/home/demo/Documents\r\n", output);
        Assert.Contains("rennedex-demo\r\n", output);
        Assert.Contains("[sandbox] 'rm' is not available", output);
        Assert.EndsWith("rm -rf /", output);
        // The refused "rm -rf /" is still reported to `OnCommandExecuted`.
        Assert.Equal(new[] { "ls", "cd Documents", "pwd", "cat /etc/hostname", "rm -rf /" }, commands);
    }

    [Fact]
    public async Task Tabs_OpenSwitchAndClose_KeepingOne_AndThemesReachTheTerminal()
    {
        int created = 0, closed = 0;
        var cut = Render<RennedexTerminalClient>(p => p
            .Add(t => t.Sandbox, true)
            .Add(t => t.OnSessionCreated, _ => created++)
            .Add(t => t.OnSessionClosed, _ => closed++));
        ContainerId(cut);

        // A new tab is numbered after the existing ones and becomes active.
        cut.Find(".rennedex-terminal-tab-new").Click();
        cut.WaitForAssertion(() => Assert.Equal(new[] { "Terminal 1", "Terminal 2" }, cut.FindAll(".rennedex-terminal-tab-title").Select(t => t.TextContent)));
        // The active tab's text includes the close glyph, which is trimmed off.
        Assert.Equal("Terminal 2", cut.Find(".rennedex-terminal-tab-active").TextContent.TrimEnd('×'));

        await WaitUntil(() => created == 2);
        // Clicks reach the renderer on its own thread, so the switched tab is waited for. A render
        // between finding a tab and clicking it makes the click miss, so the click is retried.
        cut.WaitForAssertion(() => cut.FindAll(".rennedex-terminal-tab")[0].Click());
        cut.WaitForAssertion(() => Assert.Equal("Terminal 1", cut.Find(".rennedex-terminal-tab-active .rennedex-terminal-tab-title").TextContent));
        Assert.Single(cut.FindAll(".rennedex-terminal-container:not([style*='none'])"));

        // Closes the second tab; with one left, no close buttons remain.
        cut.WaitForAssertion(() => cut.FindAll(".rennedex-terminal-tab-close")[1].Click());
        await WaitUntil(() => closed == 1);
        Assert.Single(cut.FindAll(".rennedex-terminal-tab-title"));
        Assert.Empty(cut.FindAll(".rennedex-terminal-tab-close"));

        // Re-rendering with a new theme changes the wrapper class and calls `updateTheme`;
        // argument 1 holds colours and argument 3 the font family.
        cut.Render(p => p.Add(t => t.Theme, RennedexTerminalTheme.Commodore64));
        Assert.Contains("rennedex-terminal-theme-c64", cut.Find(".rennedex-terminal-wrapper").ClassName);
        var update = _module.Invocations["updateTheme"].Last();
        Assert.Equal("\"Sixtyfour\", \"Courier New\", monospace", update.Arguments[3]);
        Assert.Equal("#4040e0", ((Dictionary<string, string>)update.Arguments[1]!)["background"]);
    }

    [Fact]
    public async Task FloatingAndCollapsed_StartTheirWindowOnlyWhenShown_AndADisabledTerminalStartsWhenEnabled()
    {
        // A floating terminal sets up its window once through `initFloating`.
        var floating = Render<RennedexTerminalClient>(p => p.Add(t => t.Sandbox, true).Add(t => t.Floating, true));
        await WaitUntil(() => _module.Invocations["initFloating"].Count == 1);
        Assert.Contains("rennedex-terminal-floating", floating.Find(".rennedex-terminal-wrapper").ClassName);
        floating.Find(".rennedex-terminal-snap-cell").Click();
        Assert.Equal("top-left", _module.Invocations["snapFloating"].Single().Arguments[1]);
        // The module is shared by every component in this test, so counts are compared against a
        // saved baseline.
        var created = _module.Invocations["createTerminal"].Count;

        // A collapsed terminal renders no wrapper and creates no terminal until its icon is
        // clicked, then opens as a floating window.
        var collapsed = Render<RennedexTerminalClient>(p => p.Add(t => t.Sandbox, true).Add(t => t.CollapsedMode, true));
        Assert.Empty(collapsed.FindAll(".rennedex-terminal-wrapper"));
        Assert.Equal(created, _module.Invocations["createTerminal"].Count);
        collapsed.Find(".rennedex-terminal-collapsed-icon").Click();
        await WaitUntil(() => _module.Invocations["createTerminal"].Count == created + 1);
        Assert.Contains("rennedex-terminal-floating", collapsed.Find(".rennedex-terminal-wrapper").ClassName);
        // Minimizing leaves a taskbar tab named after the session.
        collapsed.Find(".rennedex-terminal-minimize").Click();
        collapsed.WaitForAssertion(() => Assert.Equal("Terminal 1", collapsed.Find(".rennedex-terminal-taskbar-tab").TextContent));
        created = _module.Invocations["createTerminal"].Count;

        // A disabled terminal renders nothing; enabling it creates exactly one terminal.
        var disabled = Render<RennedexTerminalClient>(p => p.Add(t => t.Sandbox, true).Add(t => t.Enabled, false));
        Assert.Empty(disabled.FindAll(".rennedex-terminal-wrapper"));
        disabled.Render(p => p.Add(t => t.Enabled, true));
        await WaitUntil(() => _module.Invocations["createTerminal"].Count == created + 1);
        Assert.Single(disabled.FindAll(".rennedex-terminal-container"));
    }
}
