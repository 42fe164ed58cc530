using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.AspNetCore.SignalR;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Shell sessions for <see cref="RennedexTerminalClient"/> when it does not render on the server
/// (WebAssembly or Auto), and for any other SignalR client. Sessions belong to the connection that
/// created them and are killed when it disconnects. Only the shells of
/// <see cref="RennedexTerminalClient.GetShellOptions"/> are started, the same way the component
/// starts them: under /usr/bin/script for a PTY on Linux and macOS, through ConPTY or pipes on
/// Windows. Output is pushed to the caller as ReceiveOutput(sessionId, data).
/// </summary>
public class RennedexTerminalHub : Hub
{
    /// <summary>The size a session starts with, until the client sends ResizeSession.</summary>
    private const int DefaultCols = 80, DefaultRows = 24;

    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, HubSession>> _sessions = new();

    /// <summary>The size last asked for per `script` process, for <see cref="SetPtySize"/>.</summary>
    private static readonly ConditionalWeakTable<Process, StrongBox<(int Cols, int Rows)>> _ptySizes = new();

    public bool GetServerIsWindows() => OperatingSystem.IsWindows();

    public bool GetServerHasConPty() => OperatingSystem.IsWindows() && ConPtyProcess.IsSupported;

    public ShellOption[] GetServerShellOptions() =>
        RennedexTerminalClient.GetShellOptions().Select(o => new ShellOption(o.Value, o.Label)).ToArray();

    public async Task CreateSession(string sessionId, string shell)
    {
        var client = Clients.Client(Context.ConnectionId);
        if (!RennedexTerminalClient.GetShellOptions().Any(o => o.Value == shell))
        {
            await client.SendAsync("ReceiveOutput", sessionId, $"\x1b[31mShell '{shell}' is not offered by this server.\x1b[0m\r\n");
            return;
        }

        var sessions = _sessions.GetOrAdd(Context.ConnectionId, _ => new());
        var session = new HubSession { Cols = DefaultCols, Rows = DefaultRows };
        if (!sessions.TryAdd(sessionId, session)) return;

        Func<string, Task> send = text => client.SendAsync("ReceiveOutput", sessionId, text, session.Cts.Token);
        try
        {
            Start(session, shell, send);
        }
        catch (Exception ex)
        {
            sessions.TryRemove(sessionId, out _);
            await client.SendAsync("ReceiveOutput", sessionId, $"\x1b[31mFailed to start shell: {ex.Message}\x1b[0m\r\n");
        }
    }

    public async Task SendInput(string sessionId, string data)
    {
        if (!TryGetSession(sessionId, out var session)) return;
        if (session.ConPty is not null)
        {
            session.ConPty.WriteInput(data);
            return;
        }
        if (session.Process is not { HasExited: false } process) return;
        // Windows pipe mode: the shell expects ^H for backspace and \r\n line ends.
        if (OperatingSystem.IsWindows())
            data = data.Replace('\x7f', '\x08').Replace("\r\n", "\r").Replace("\r", "\r\n");
        await process.StandardInput.WriteAsync(data);
        await process.StandardInput.FlushAsync();
    }

    public void ResizeSession(string sessionId, int cols, int rows)
    {
        if (!TryGetSession(sessionId, out var session) || cols <= 0 || rows <= 0) return;
        session.Cols = cols;
        session.Rows = rows;
        if (session.ConPty is not null)
            session.ConPty.Resize(cols, rows);
        else if (OperatingSystem.IsLinux())
            ApplyTtySize(session);
    }

    public void DestroySession(string sessionId)
    {
        if (_sessions.TryGetValue(Context.ConnectionId, out var sessions) && sessions.TryRemove(sessionId, out var session))
            session.Dispose();
    }

    /// <summary>File and folder names that complete the last word; the shell starts in the host's folder.</summary>
    public string[] TabComplete(string sessionId, string partial) =>
        TryGetSession(sessionId, out _)
            ? RennedexTerminalClient.GetFileSystemMatches(partial, Environment.CurrentDirectory).ToArray()
            : [];

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (_sessions.TryRemove(Context.ConnectionId, out var sessions))
        {
            foreach (var session in sessions.Values)
                session.Dispose();
        }
        return base.OnDisconnectedAsync(exception);
    }

    private bool TryGetSession(string sessionId, out HubSession session)
    {
        session = null!;
        return _sessions.TryGetValue(Context.ConnectionId, out var sessions) && sessions.TryGetValue(sessionId, out session!);
    }

    private static void Start(HubSession session, string shell, Func<string, Task> send)
    {
        var ct = session.Cts.Token;
        var isPowerShell = shell.Contains("powershell", StringComparison.OrdinalIgnoreCase) || shell.Contains("pwsh", StringComparison.OrdinalIgnoreCase);

        if (OperatingSystem.IsWindows() && ConPtyProcess.IsSupported)
        {
            var conPty = new ConPtyProcess();
            session.ConPty = conPty;
            conPty.Start(isPowerShell ? $"\"{shell}\" -NoLogo -NoExit" : $"\"{shell}\" /K chcp 65001 >nul", session.Cols, session.Rows);
            _ = Task.Run(async () =>
            {
                var buffer = new byte[4096];
                try
                {
                    while (await conPty.ReadOutputAsync(buffer, ct) is { } text)
                        await send(text);
                }
                catch (Exception) { /* session closed */ }
            }, ct);
            return;
        }

        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        if (OperatingSystem.IsWindows())
        {
            psi.FileName = shell;
            psi.Arguments = isPowerShell ? "-NoLogo -NoProfile -NoExit" : "/K chcp 65001 >nul";
            psi.StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }
        else
        {
            // `script` gives the shell a PTY, so it runs interactively; the shell comes from the
            // fixed list above, so it is safe inside the command string.
            psi.FileName = "/usr/bin/script";
            psi.Arguments = OperatingSystem.IsMacOS() ? $"-q /dev/null {shell} -il" : $"-qfc \"{shell} -il\" /dev/null";
            psi.Environment["TERM"] = "xterm-256color";
            psi.Environment["COLORTERM"] = "truecolor";
        }
        psi.Environment["COLUMNS"] = session.Cols.ToString();
        psi.Environment["LINES"] = session.Rows.ToString();

        var process = Process.Start(psi) ?? throw new InvalidOperationException($"{psi.FileName} did not start.");
        session.Process = process;
        Pump(process.StandardOutput.BaseStream, send, ct);
        Pump(process.StandardError.BaseStream, send, ct);
        if (OperatingSystem.IsLinux())
            ApplyTtySize(session);
    }

    private static void Pump(Stream stream, Func<string, Task> send, CancellationToken ct) => _ = Task.Run(async () =>
    {
        var buffer = new byte[4096];
        // One decoder per stream keeps a character split across two reads whole.
        var decoder = Encoding.UTF8.GetDecoder();
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                var chars = new char[decoder.GetCharCount(buffer, 0, read)];
                decoder.GetChars(buffer, 0, read, chars, 0);
                await send(new string(chars));
            }
        }
        catch (Exception) { /* session closed or client gone */ }
    }, ct);

    private static void ApplyTtySize(HubSession session)
    {
        if (session.Process is { } process)
            SetPtySize(process, session.Cols, session.Rows);
    }

    /// <summary>
    /// `script` holds the PTY's master side; its child, the shell, has the terminal device.
    /// Setting the size there makes the kernel signal SIGWINCH to whatever runs in the foreground.
    /// Linux only; the shell may still be starting, so it is looked for in the background for up to
    /// two seconds. The start's search and a resize's may overlap: each sets the size asked for last.
    /// </summary>
    internal static void SetPtySize(Process script, int cols, int rows)
    {
        var wanted = _ptySizes.GetOrCreateValue(script);
        lock (wanted) wanted.Value = (cols, rows);
        _ = Task.Run(() =>
        {
            for (var attempt = 0; attempt < 20; attempt++)
            {
                var children = $"/proc/{script.Id}/task/{script.Id}/children";
                var shellPid = File.Exists(children) ? File.ReadAllText(children).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() : null;
                var tty = shellPid is null ? null : new FileInfo($"/proc/{shellPid}/fd/0").LinkTarget;
                if (tty is not null && tty.StartsWith("/dev/pts/", StringComparison.Ordinal))
                {
                    lock (wanted)
                    {
                        using var stty = Process.Start("stty", ["-F", tty, "cols", wanted.Value.Cols.ToString(), "rows", wanted.Value.Rows.ToString()]);
                        stty.WaitForExit(2000);
                    }
                    return;
                }
                Thread.Sleep(100);
            }
        });
    }

    /// <summary>A shell the hub offers; the client reads the Value and Label properties.</summary>
    public record ShellOption(string Value, string Label);

    private sealed class HubSession : IDisposable
    {
        public CancellationTokenSource Cts { get; } = new();
        public Process? Process { get; set; }
        public ConPtyProcess? ConPty { get; set; }
        public int Cols { get; set; }
        public int Rows { get; set; }

        public void Dispose()
        {
            Cts.Cancel();
            try { ConPty?.Kill(); } catch { /* already gone */ }
            ConPty?.Dispose();
            try { if (Process is { HasExited: false }) Process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            Process?.Dispose();
        }
    }
}
