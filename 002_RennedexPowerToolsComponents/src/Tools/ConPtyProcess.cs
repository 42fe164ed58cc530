using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// A process attached to a Windows pseudo console (ConPTY, Windows 10 1809 and later), so cmd.exe
/// and PowerShell behave as in a real console: line editing, history and colours come from the
/// shell. Off Windows <see cref="IsSupported"/> is false and callers use pipes instead.
/// </summary>
public sealed class ConPtyProcess : IDisposable
{
    /// <summary>
    /// Build 17763 is Windows 10 1809, the first build with the pseudo console API.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763);

    private IntPtr _console;
    private IntPtr _attributeList;
    private FileStream? _input;
    private FileStream? _output;
    private Process? _process;
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

    /// <summary>
    /// Before Start, or after a failed Start, there is no process, so this reports true.
    /// </summary>
    public bool HasExited => _process?.HasExited ?? true;

    public void Start(string commandLine, int cols, int rows)
    {
        if (!IsSupported) throw new PlatformNotSupportedException("ConPTY needs Windows 10 1809 or later.");

        // The console reads what we write to inputWrite and writes the shell's output to outputRead.
        if (!CreatePipe(out var inputRead, out var inputWrite, IntPtr.Zero, 0) ||
            !CreatePipe(out var outputRead, out var outputWrite, IntPtr.Zero, 0))
            throw new Win32Exception();
        // This call returns an HRESULT rather than setting the last error, so the result is
        // checked directly.
        var result = CreatePseudoConsole(new Coord(cols, rows), inputRead, outputWrite, 0, out _console);
        // The console holds its own copies of its ends.
        inputRead.Dispose();
        outputWrite.Dispose();
        if (result != 0) throw new Win32Exception(result);
        _input = new FileStream(inputWrite, FileAccess.Write);
        _output = new FileStream(outputRead, FileAccess.Read);

        var size = IntPtr.Zero;
        // This first call only reports the buffer size needed for one attribute. It fails by
        // design, so its result is ignored.
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        _attributeList = Marshal.AllocHGlobal(size);
        if (!InitializeProcThreadAttributeList(_attributeList, 1, 0, ref size) ||
            !UpdateProcThreadAttribute(_attributeList, 0, PseudoConsoleAttribute, _console, IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
            throw new Win32Exception();

        // STARTF_USESTDHANDLES with no handles keeps the child off this process's own stdio.
        var startup = new StartupInfoEx { lpAttributeList = _attributeList };
        // With ExtendedStartupInfoPresent, cb must be the size of the extended struct, not just
        // StartupInfo.
        startup.StartupInfo.cb = Marshal.SizeOf<StartupInfoEx>();
        startup.StartupInfo.dwFlags = UseStdHandles;
        // CreateProcessW may write into the command line buffer, so it gets a StringBuilder rather
        // than a string.
        if (!CreateProcessW(null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false,
                ExtendedStartupInfoPresent, IntPtr.Zero, null, ref startup, out var info))
            throw new Win32Exception();
        // Both native handles are closed here. The Process object is opened again by id.
        CloseHandle(info.hThread);
        CloseHandle(info.hProcess);
        _process = Process.GetProcessById(info.dwProcessId);
    }

    /// <summary>The next output as text; null once the console has closed its output.</summary>
    public async Task<string?> ReadOutputAsync(byte[] buffer, CancellationToken ct)
    {
        if (_output is null) return null;
        var read = await _output.ReadAsync(buffer, ct);
        // A zero-byte read means the console has closed its output.
        if (read == 0) return null;
        // The decoder keeps state between reads, so a UTF-8 sequence split across two buffers
        // comes out whole on the next read.
        var chars = new char[_decoder.GetCharCount(buffer, 0, read)];
        _decoder.GetChars(buffer, 0, read, chars, 0);
        return new string(chars);
    }

    public void WriteInput(string data)
    {
        if (_input is null) return;
        _input.Write(Encoding.UTF8.GetBytes(data));
        _input.Flush();
    }

    public void Resize(int cols, int rows)
    {
        if (_console != IntPtr.Zero) ResizePseudoConsole(_console, new Coord(cols, rows));
    }

    public void Kill()
    {
        // This also ends children the shell started.
        if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
    }

    public void Dispose()
    {
        // Each handle is zeroed after release, so a second Dispose skips the native calls.
        if (_console != IntPtr.Zero) ClosePseudoConsole(_console);
        _console = IntPtr.Zero;
        _input?.Dispose();
        _output?.Dispose();
        if (_attributeList != IntPtr.Zero)
        {
            DeleteProcThreadAttributeList(_attributeList);
            Marshal.FreeHGlobal(_attributeList);
            _attributeList = IntPtr.Zero;
        }
        _process?.Dispose();
    }

    // ── Win32 ─────────────────────────────────────────────────────────────────

    private const int ExtendedStartupInfoPresent = 0x00080000;
    private const int UseStdHandles = 0x00000100;
    /// <summary>
    /// This is the attribute id that attaches the pseudo console to the new process.
    /// </summary>
    private static readonly IntPtr PseudoConsoleAttribute = 0x00020016;

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct Coord(int x, int y)
    {
        /// <summary>
        /// The casts truncate, so sizes must stay within 1..32767.
        /// </summary>
        public readonly short X = (short)x;
        public readonly short Y = (short)y;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public IntPtr lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle readPipe, out SafeFileHandle writePipe, IntPtr attributes, int size);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr console);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr console, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr console);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(string? application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, int creationFlags, IntPtr environment, string? currentDirectory, ref StartupInfoEx startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
