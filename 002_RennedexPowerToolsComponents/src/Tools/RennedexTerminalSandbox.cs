/*
 * Simulates a Linux shell over an in-memory path dictionary, for a terminal front end that sends
 * raw keystroke chunks and writes back whatever string comes back. ProcessInput is the entry
 * point. It edits a line buffer one character at a time, consumes arrow-key escape sequences for
 * history browsing, handles control keys and Tab completion, and on Enter passes the trimmed line
 * to ExecuteCommand. The command handlers resolve paths through ResolvePath and query the
 * dictionary through IsDirectory, PathExists and GetEntries, and they return ANSI-coloured text
 * with CRLF line ends. The current directory, line buffer, escape progress and history cursor live
 * in instance fields, so each instance holds one session's state and a sequence split across calls
 * still completes. No code writes to the dictionary after construction.
 */
using System.Text;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// Sandboxed terminal session that simulates a fake Linux filesystem and executes
    /// only a safe allow-list of commands. No real filesystem access, no process execution.
    /// </summary>
    public class RennedexTerminalSandbox
    {
        /// <summary>
        /// Home path used by `cd` with no argument, by `~` expansion in ResolvePath, and by
        /// GetPrompt to show `~`; it must match the key stored for the home directory in
        /// BuildFileSystem.
        /// </summary>
        private const string HomeDir = "/home/demo";

        /// <summary>
        /// Always an absolute, normalized path as produced by ResolvePath, with no trailing slash
        /// except for the root `/`; the lookups compare it exactly against dictionary keys.
        /// </summary>
        private string _currentDir = HomeDir;
        /// <summary>
        /// Set when an ESC byte arrives and cleared at the sequence's final letter or `~`. Because
        /// it is a field, a sequence split across two ProcessInput calls is still recognized.
        /// </summary>
        private bool _inEscape;
        /// <summary>
        /// Text typed on the current line but not yet submitted; Tab completion and history recall
        /// append to it or replace it, so the echoed screen text and this buffer stay in step.
        /// </summary>
        private string _inputBuffer = "";
        /// <summary>
        /// Characters after ESC, e.g. `[A` for the up arrow; only `[A` and `[B` trigger an action,
        /// and any other sequence is swallowed.
        /// </summary>
        private string _escBuffer = "";
        /// <summary>
        /// Submitted commands, oldest first, capped at 50 both on Enter and in SetHistory.
        /// </summary>
        private List<string> _history = new();
        /// <summary>
        /// -1 means the user is not browsing history; otherwise it is the index of the entry
        /// currently shown on the input line.
        /// </summary>
        private int _historyIndex = -1;
        /// <summary>
        /// Line the user had typed before the first Up arrow, restored when Down moves past the
        /// newest entry.
        /// </summary>
        private string _savedInput = "";

        /// <summary>
        /// Checked before dispatch so that these names get an explicit sandbox message. The lookup
        /// ignores case, although ExecuteCommand already lowercases the name. None of these names
        /// appears in the dispatch switch, so without this set they would report "command not
        /// found" instead.
        /// </summary>
        private static readonly HashSet<string> s_blockedCommands = new(StringComparer.OrdinalIgnoreCase)
        {
            "mv", "mkdir", "cp", "scp", "rm", "rmdir", "chmod", "chown", "touch",
            "wget", "curl", "apt", "apt-get", "sudo", "su", "dd", "mkfs", "fdisk",
            "mount", "umount", "kill", "killall", "ssh", "sftp", "telnet", "nc", "ncat",
            "pip", "npm", "yarn", "git", "nano", "vi", "vim", "emacs", "docker", "podman",
            "systemctl", "service", "reboot", "shutdown", "useradd", "userdel", "passwd",
            "chsh", "crontab"
        };

        /// <summary>
        /// Set to the trimmed line just before it runs, so a caller can see what the last Enter
        /// submitted. Blank lines leave it unchanged.
        /// </summary>
        public string? LastExecutedCommand { get; set; }

        // Fake filesystem: null values are directories, others are file contents
        private readonly Dictionary<string, string?> _fs;

        /// <summary>
        /// Each instance builds its own dictionary, so sessions share no filesystem object.
        /// </summary>
        public RennedexTerminalSandbox()
        {
            _fs = BuildFileSystem();
        }

        public string GetWelcomeMessage()
        {
            var sb = new StringBuilder();
            // The colour codes are standard ANSI SGR sequences, and every line ends in CRLF
            // because the terminal does not add a carriage return on its own.
            sb.Append("\x1b[32mWelcome to Blazor Power Tools Demo Terminal\x1b[0m\r\n");
            sb.Append("\x1b[90mSandbox mode — no real files are accessible\x1b[0m\r\n");
            sb.Append("\x1b[90mType 'help' for available commands\x1b[0m\r\n");
            sb.Append("\r\n");
            sb.Append(GetPrompt());
            return sb.ToString();
        }

        public string GetPrompt()
        {
            var display = _currentDir;
            // Home maps to `~`, and a path below it keeps its tail: `/home/demo/Documents` shows
            // as `~/Documents`. Checking for the trailing `/` keeps a sibling such as
            // `/home/demox` from being shortened.
            if (display == HomeDir)
            {
                display = "~";
            }
            else if (display.StartsWith(HomeDir + "/"))
            {
                display = "~" + display.Substring(HomeDir.Length);
            }

            return $"\x1b[32mdemo@rennedex-demo\x1b[0m:\x1b[34m{display}\x1b[0m$ ";
        }

        /// <summary>
        /// Returns the bytes to echo for one chunk of input. Printable characters are echoed as
        /// typed, and the line runs only on CR or LF. The loop handles keys in order, so a chunk
        /// like `ls\r` types, echoes and executes in a single call.
        /// </summary>
        public string ProcessInput(string data)
        {
            var sb = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                var c = data[i];

                // --- ESC sequence handling ---
                if (_inEscape)
                {
                    // The ESC byte itself is not stored, so the buffer starts at the bracket: up
                    // arrow arrives as ESC `[` `A` and is compared as `[A`.
                    _escBuffer += c;
                    // Terminal escape sequence terminated by a letter or ~
                    if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '~')
                    {
                        _inEscape = false;
                        if (_escBuffer == "[A")
                        {
                            sb.Append(HandleHistoryUp());
                        }
                        else if (_escBuffer == "[B")
                        {
                            sb.Append(HandleHistoryDown());
                        }
                        _escBuffer = "";
                    }
                    // Every character inside a sequence is consumed here and never reaches the
                    // line buffer or the echo.
                    continue;
                }

                if (c == '\x1b')
                {
                    _inEscape = true;
                    _escBuffer = "";
                }
                else if (c == '\r' || c == '\n')
                {
                    // Enter key
                    sb.Append("\r\n");
                    // Trimming means `  ls  ` runs and is stored as `ls`; an all-space line runs
                    // nothing and only redraws the prompt.
                    var cmd = _inputBuffer.Trim();
                    _inputBuffer = "";

                    // Duplicates are skipped only when they are consecutive: `ls`, `ls`, `pwd`,
                    // `ls` is stored as `ls`, `pwd`, `ls`. Past 50 entries the oldest is dropped.
                    if (!string.IsNullOrEmpty(cmd))
                    {
                        // Add to history (avoid consecutive duplicates)
                        if (_history.Count == 0 || _history[^1] != cmd)
                        {
                            _history.Add(cmd);
                            if (_history.Count > 50)
                            {
                                _history.RemoveAt(0);
                            }
                        }
                        // Any Enter ends history browsing, so the next Up starts again from the
                        // newest entry.
                        _historyIndex = -1;

                        LastExecutedCommand = cmd;
                        var output = ExecuteCommand(cmd);
                        sb.Append(output);
                    }

                    // The prompt is always redrawn after Enter, even for `clear`, whose
                    // screen-clear sequence comes first so the prompt lands at the top.
                    sb.Append(GetPrompt());
                }
                else if (c == 127 || c == '\b')
                {
                    // Backspace
                    if (_inputBuffer.Length > 0)
                    {
                        // Removes the last character and echoes backspace, space, backspace, which
                        // moves the cursor left, blanks the cell and moves back. On an empty line
                        // nothing is echoed, so the cursor cannot move into the prompt.
                        _inputBuffer = _inputBuffer[..^1];
                        sb.Append("\b \b");
                    }
                }
                else if (c == 3)
                {
                    // Ctrl+C
                    _inputBuffer = "";
                    // Ctrl+C (byte 3) discards the typed line without running it or adding it to
                    // history.
                    sb.Append("^C\r\n");
                    sb.Append(GetPrompt());
                }
                else if (c == 4)
                {
                    // Ctrl+D
                    if (_inputBuffer.Length == 0)
                    {
                        // Ctrl+D (byte 4) acts only on an empty line and prints a notice; the
                        // instance keeps working and a new prompt follows.
                        sb.Append("\r\n\x1b[33mSession ended. This is a sandboxed demo terminal.\x1b[0m\r\n");
                        sb.Append(GetPrompt());
                    }
                }
                else if (c == 12)
                {
                    // Ctrl+L (clear)
                    sb.Append("\x1b[2J\x1b[H");
                    // After the screen-clear and cursor-home sequence, the prompt and the pending
                    // input are redrawn so the unfinished line survives Ctrl+L (byte 12).
                    sb.Append(GetPrompt());
                    sb.Append(_inputBuffer);
                }
                else if (c == '\t')
                {
                    // Tab completion
                    sb.Append(HandleTabCompletion());
                }
                else if (c >= 32)
                {
                    // Only characters at or above space are typed; any other control byte not
                    // handled above is dropped silently.
                    _inputBuffer += c;
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Applies its filters in order: any `&lt;` or `&gt;` rejects the whole line, then text
        /// from the first `|` onward is dropped, then the first word picks the handler. Example:
        /// `ls -l Documents | wc` becomes `ls -l Documents`, with cmd `ls` and args `-l` and
        /// `Documents`.
        /// </summary>
        private string ExecuteCommand(string input)
        {
            // Check for shell redirections — not supported in sandbox
            if (input.Contains('>') || input.Contains('<'))
            {
                return "\x1b[33m[sandbox] File redirections are not supported in demo mode.\x1b[0m\r\n";
            }

            // Strip pipe — just run the first command
            var pipeIdx = input.IndexOf('|');
            if (pipeIdx >= 0)
            {
                input = input[..pipeIdx].TrimEnd();
            }

            // The split count of 2 keeps everything after the first word as one string, which is
            // then split again into args with empty entries removed, so repeated spaces do not
            // create empty arguments.
            var parts = input.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return "";
            }

            // Lowercasing makes `LS` and `Ls` run `ls`.
            var cmd = parts[0].ToLowerInvariant();
            var args = parts.Length > 1 ? parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();

            if (s_blockedCommands.Contains(cmd))
            {
                return $"\x1b[33m[sandbox] '{cmd}' is not available in demo mode for security reasons.\x1b[0m\r\n";
            }

            // `ll` and `la` inject the long-form flags that CmdLs recognizes before any user
            // arguments. `echo` receives the whole line rather than args so that its inner spacing
            // survives. An unknown name is echoed back with ESC bytes stripped, so typed input
            // cannot inject terminal control sequences.
            return cmd switch
            {
                "ls" => CmdLs(args),
                "ll" => CmdLs(new[] { "--long" }.Concat(args).ToArray()),
                "la" => CmdLs(new[] { "--all" }.Concat(args).ToArray()),
                "cd" => CmdCd(args),
                "pwd" => _currentDir + "\r\n",
                "cat" => CmdCat(args),
                "echo" => CmdEcho(input),
                "clear" => "\x1b[2J\x1b[H",
                "whoami" => "demo\r\n",
                "hostname" => "rennedex-demo\r\n",
                "date" => DateTime.UtcNow.ToString("ddd MMM dd HH:mm:ss UTC yyyy") + "\r\n",
                "uname" => CmdUname(args),
                "id" => "uid=1000(demo) gid=1000(demo) groups=1000(demo)\r\n",
                "env" or "printenv" => CmdEnv(),
                "head" => CmdHead(args),
                "history" => CmdHistory(),
                "help" => CmdHelp(),
                "exit" or "logout" => "\x1b[33mSession ended. This is a sandboxed demo terminal.\x1b[0m\r\n",
                _ => $"\x1b[31m{EscapeAnsi(cmd)}: command not found\x1b[0m\r\n"
            };
        }

        #region Commands

        /// <summary>
        /// Flags may appear anywhere. Any dash argument containing `a` shows dotfiles and one
        /// containing `l` selects long format, so `-la`, `-al` and `-l -a` are equivalent. With
        /// several non-dash arguments only the last is listed.
        /// </summary>
        private string CmdLs(string[] args)
        {
            var showHidden = false;
            var longFormat = false;
            string? path = null;

            foreach (var arg in args)
            {
                if (arg == "--long")
                {
                    longFormat = true;
                }
                else if (arg == "--all")
                {
                    showHidden = true;
                }
                else if (arg.StartsWith('-'))
                {
                    if (arg.Contains('a'))
                    {
                        showHidden = true;
                    }
                    if (arg.Contains('l'))
                    {
                        longFormat = true;
                    }
                }
                else
                {
                    path = arg;
                }
            }

            // Without a path the current directory is listed. Relative, `~` and `..` forms are
            // normalized first, so `ls ../..` from home lists `/`.
            var targetDir = path != null ? ResolvePath(path) : _currentDir;

            // A path that exists but is not a directory is treated like real `ls` on a file: only
            // its name, or one long line with its content length as the size.
            if (!IsDirectory(targetDir))
            {
                // Check if it's a file
                if (PathExists(targetDir))
                {
                    var fileName = GetFileName(targetDir);
                    if (longFormat)
                    {
                        return FormatLongEntry(fileName, false, GetFileSize(targetDir)) + "\r\n";
                    }
                    return fileName + "\r\n";
                }
                // Reports the argument as typed when one was given, otherwise the resolved
                // directory.
                return $"\x1b[31mls: cannot access '{EscapeAnsi(path ?? targetDir)}': No such file or directory\x1b[0m\r\n";
            }

            var entries = GetEntries(targetDir);

            if (!showHidden)
            {
                // Hidden means the name starts with a dot, e.g. `.bashrc` in the home directory.
                entries = entries.Where(e => !e.name.StartsWith('.')).ToList();
            }

            if (entries.Count == 0)
            {
                // An empty listing returns nothing, not even a blank line.
                return "";
            }

            var sb = new StringBuilder();
            if (longFormat)
            {
                // The total is four per entry, not a sum of the sizes; five entries print `total
                // 20`.
                sb.Append($"total {entries.Count * 4}\r\n");
                foreach (var (name, isDir) in entries)
                {
                    // Rebuilds the child's absolute key; the root case avoids a double slash
                    // (`//etc`) that would miss the dictionary lookup.
                    var fullPath = (targetDir == "/" ? "/" : targetDir + "/") + name;
                    // Directories always report 4096; files report the character length of their
                    // stored content.
                    var size = isDir ? 4096 : GetFileSize(fullPath);
                    sb.Append(FormatLongEntry(name, isDir, size));
                    sb.Append("\r\n");
                }
            }
            else
            {
                foreach (var (name, isDir) in entries)
                {
                    if (isDir)
                    {
                        // Short format puts all names on one line separated by two spaces, with
                        // directories in bold blue.
                        sb.Append($"\x1b[1;34m{name}\x1b[0m  ");
                    }
                    else
                    {
                        sb.Append($"{name}  ");
                    }
                }
                sb.Append("\r\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only the first argument is used, and extra ones are ignored. A failed `cd` leaves the
        /// current directory unchanged.
        /// </summary>
        private string CmdCd(string[] args)
        {
            if (args.Length == 0)
            {
                _currentDir = HomeDir;
                return "";
            }

            var target = ResolvePath(args[0]);

            if (!IsDirectory(target))
            {
                if (PathExists(target))
                {
                    // The path exists but is a file, e.g. `cd welcome.txt`, so the message differs
                    // from the missing-path case.
                    return $"\x1b[31mcd: not a directory: {EscapeAnsi(args[0])}\x1b[0m\r\n";
                }
                return $"\x1b[31mcd: no such file or directory: {EscapeAnsi(args[0])}\x1b[0m\r\n";
            }

            // The stored directory is the normalized form, so `cd Projects/../Documents` from home
            // stores `/home/demo/Documents`.
            _currentDir = target;
            return "";
        }

        /// <summary>
        /// Prints each argument in turn and puts errors inline with the output, so `cat a b` with
        /// `a` missing still prints `b`.
        /// </summary>
        private string CmdCat(string[] args)
        {
            if (args.Length == 0)
            {
                return "\x1b[31mcat: missing operand\x1b[0m\r\n";
            }

            var sb = new StringBuilder();
            foreach (var arg in args)
            {
                // PathExists is an exact key match, so a directory that exists only because deeper
                // keys sit under it is caught by the IsDirectory check first.
                var target = ResolvePath(arg);
                if (IsDirectory(target))
                {
                    sb.Append($"\x1b[31mcat: {EscapeAnsi(arg)}: Is a directory\x1b[0m\r\n");
                }
                else if (!PathExists(target))
                {
                    sb.Append($"\x1b[31mcat: {EscapeAnsi(arg)}: No such file or directory\x1b[0m\r\n");
                }
                else
                {
                    var content = _fs[target];
                    if (content != null)
                    {
                        // Convert \n to \r\n for terminal display
                        sb.Append(content.Replace("\n", "\r\n"));
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Relies on the line starting with exactly `echo` and one space, which holds because the
        /// line was trimmed and the command word matched. `echo  a  b` prints ` a  b`, keeping the
        /// spacing after the first space.
        /// </summary>
        private static string CmdEcho(string fullInput)
        {
            // "echo" is 4 chars + 1 space = text starts at index 5
            var text = fullInput.Length > 5 ? fullInput[5..] : "";
            return text + "\r\n";
        }

        /// <summary>
        /// Defaults to 10 lines; `-n N` sets the count only when N parses as an integer, and the
        /// last non-dash argument names the file. A zero or negative count prints nothing.
        /// </summary>
        private string CmdHead(string[] args)
        {
            if (args.Length == 0)
            {
                return "\x1b[31mhead: missing operand\x1b[0m\r\n";
            }

            var lines = 10;
            string? filePath = null;

            for (int i = 0; i < args.Length; i++)
            {
                // The `i++` skips the number so it is not mistaken for the file name: in `-n 3
                // welcome.txt` the file is `welcome.txt`, not `3`.
                if (args[i] == "-n" && i + 1 < args.Length && int.TryParse(args[i + 1], out var n))
                {
                    lines = n;
                    i++;
                }
                else if (!args[i].StartsWith('-'))
                {
                    filePath = args[i];
                }
            }

            // Reached when every argument was a flag, e.g. `head -n 5`.
            if (filePath == null)
            {
                return "\x1b[31mhead: missing operand\x1b[0m\r\n";
            }

            var target = ResolvePath(filePath);
            // A directory made of only deeper keys fails the exact-key check and gets the same "No
            // such file" message as a missing path.
            if (!PathExists(target) || IsDirectory(target))
            {
                return $"\x1b[31mhead: cannot open '{EscapeAnsi(filePath)}': No such file or directory\x1b[0m\r\n";
            }

            var content = _fs[target] ?? "";
            // Content that ends in a newline splits into a final empty element, which is printed
            // as a blank line when the count reaches it.
            var allLines = content.Split('\n');
            var sb = new StringBuilder();
            for (int i = 0; i < Math.Min(lines, allLines.Length); i++)
            {
                sb.Append(allLines[i]);
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only the first argument is read, and its letters are tested in the fixed order a, r, n,
        /// s, m, so just one field is printed: `-rn` prints the release only, and `-a` wins over
        /// everything.
        /// </summary>
        private static string CmdUname(string[] args)
        {
            if (args.Length == 0)
            {
                return "Linux\r\n";
            }

            var flag = args[0];
            if (flag.Contains('a'))
            {
                return "Linux rennedex-demo 6.1.0-demo #1 SMP PREEMPT_DYNAMIC x86_64 GNU/Linux\r\n";
            }
            if (flag.Contains('r'))
            {
                return "6.1.0-demo\r\n";
            }
            if (flag.Contains('n'))
            {
                return "rennedex-demo\r\n";
            }
            if (flag.Contains('s'))
            {
                return "Linux\r\n";
            }
            if (flag.Contains('m'))
            {
                return "x86_64\r\n";
            }
            return "Linux\r\n";
        }

        /// <summary>
        /// Every value is fixed except PWD, which follows `cd`.
        /// </summary>
        private string CmdEnv()
        {
            var sb = new StringBuilder();
            sb.Append("HOME=/home/demo\r\n");
            sb.Append("USER=demo\r\n");
            sb.Append("SHELL=/bin/bash\r\n");
            sb.Append("TERM=xterm-256color\r\n");
            sb.Append("PATH=/usr/local/bin:/usr/bin:/bin\r\n");
            sb.Append("LANG=en_US.UTF-8\r\n");
            sb.Append($"PWD={_currentDir}\r\n");
            sb.Append("HOSTNAME=rennedex-demo\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Static text. It omits the `ll`, `la`, `printenv` and `logout` aliases, which still work
        /// through the dispatch switch.
        /// </summary>
        private static string CmdHelp()
        {
            var sb = new StringBuilder();
            sb.Append("\x1b[1mAvailable commands:\x1b[0m\r\n");
            sb.Append("\r\n");
            sb.Append("  \x1b[32mls\x1b[0m [-la] [path]   List directory contents\r\n");
            sb.Append("  \x1b[32mcd\x1b[0m [path]          Change directory\r\n");
            sb.Append("  \x1b[32mpwd\x1b[0m                Print working directory\r\n");
            sb.Append("  \x1b[32mcat\x1b[0m <file>          Display file contents\r\n");
            sb.Append("  \x1b[32mhead\x1b[0m [-n N] <file>  Display first N lines of a file\r\n");
            sb.Append("  \x1b[32mecho\x1b[0m <text>         Print text\r\n");
            sb.Append("  \x1b[32mclear\x1b[0m               Clear screen\r\n");
            sb.Append("  \x1b[32mwhoami\x1b[0m              Print current user\r\n");
            sb.Append("  \x1b[32mhostname\x1b[0m            Print hostname\r\n");
            sb.Append("  \x1b[32mdate\x1b[0m                Print current date and time\r\n");
            sb.Append("  \x1b[32muname\x1b[0m [-a]          Print system information\r\n");
            sb.Append("  \x1b[32mid\x1b[0m                  Print user identity\r\n");
            sb.Append("  \x1b[32menv\x1b[0m                 Print environment variables\r\n");
            sb.Append("  \x1b[32mhistory\x1b[0m             Show command history\r\n");
            sb.Append("  \x1b[32mhelp\x1b[0m                Show this help message\r\n");
            sb.Append("  \x1b[32mexit\x1b[0m                End session\r\n");
            sb.Append("\r\n");
            sb.Append("\x1b[90mThis is a sandboxed demo terminal. File modification commands are disabled.\x1b[0m\r\n");
            return sb.ToString();
        }
        #endregion

        /// <summary>
        /// Pre-populate command history.
        /// </summary>
        public void SetHistory(IEnumerable<string> commands)
        {
            // Keeps only the newest 50 entries: 60 given entries drop the first 10. The browsing
            // cursor and saved input are left as they are.
            _history = commands.ToList();
            if (_history.Count > 50)
            {
                _history = _history.Skip(_history.Count - 50).ToList();
            }
        }

        /// <summary>
        /// Return history for persistence.
        /// </summary>
        public IReadOnlyList<string> GetHistory()
        {
            // A read-only wrapper over the live list, so commands added later appear through it
            // until SetHistory swaps in a new list.
            return _history.AsReadOnly();
        }

        #region History navigation

        /// <summary>
        /// The first Up saves the typed line and shows the newest entry, and each further Up moves
        /// one older. At the oldest it returns nothing. With history `ls`, `pwd`, `cat x`, three
        /// Ups show `cat x`, `pwd`, `ls`.
        /// </summary>
        private string HandleHistoryUp()
        {
            if (_history.Count == 0)
            {
                return "";
            }

            if (_historyIndex == -1)
            {
                // Entering history mode — save current partial input
                _savedInput = _inputBuffer;
                _historyIndex = _history.Count - 1;
            }
            else if (_historyIndex > 0)
            {
                _historyIndex--;
            }
            else
            {
                return ""; // Already at oldest
            }

            // Returns terminal edits rather than a new prompt, so the recalled text replaces what
            // is on screen in place.
            return ReplaceInputLine(_history[_historyIndex]);
        }

        private string HandleHistoryDown()
        {
            if (_historyIndex == -1)
            {
                return ""; // Not in history mode
            }

            // Moves toward newer entries; one step past the newest leaves browsing and puts back
            // the line saved by the first Up.
            if (_historyIndex < _history.Count - 1)
            {
                _historyIndex++;
                return ReplaceInputLine(_history[_historyIndex]);
            }
            else
            {
                // Past the end — restore saved input
                _historyIndex = -1;
                return ReplaceInputLine(_savedInput);
            }
        }

        /// <summary>
        /// Erases the visible line by moving back over it, overwriting with spaces and moving back
        /// again: for `abc` it sends three backspaces, three spaces and three backspaces. It then
        /// writes and stores the new text, so the buffer length matches what is on screen.
        /// </summary>
        private string ReplaceInputLine(string newText)
        {
            var sb = new StringBuilder();

            // Erase current input
            if (_inputBuffer.Length > 0)
            {
                sb.Append(new string('\b', _inputBuffer.Length));
                sb.Append(new string(' ', _inputBuffer.Length));
                sb.Append(new string('\b', _inputBuffer.Length));
            }

            // Write new text
            sb.Append(newText);
            _inputBuffer = newText;

            return sb.ToString();
        }

        private string CmdHistory()
        {
            if (_history.Count == 0)
            {
                return "\x1b[90m(no history)\x1b[0m\r\n";
            }

            var sb = new StringBuilder();
            for (int i = 0; i < _history.Count; i++)
            {
                // Numbers start at 1 and are right-aligned to width 4. Entries are stripped of ESC
                // bytes so stored input cannot replay escape sequences when listed.
                sb.Append($"  {i + 1,4}  {EscapeAnsi(_history[i])}\r\n");
            }
            return sb.ToString();
        }
        #endregion

        #region Tab completion

        /// <summary>
        /// Uses the text after the last space. With no space the line is still the command word and
        /// is completed from the command list; otherwise the last word is completed as a path. A
        /// line ending in a space completes an empty path, which matches every visible entry in the
        /// current directory.
        /// </summary>
        private string HandleTabCompletion()
        {
            if (string.IsNullOrEmpty(_inputBuffer))
            {
                return "";
            }

            var lastSpaceIdx = _inputBuffer.LastIndexOf(' ');
            var partial = lastSpaceIdx >= 0 ? _inputBuffer[(lastSpaceIdx + 1)..] : _inputBuffer;

            if (lastSpaceIdx < 0)
            {
                // Complete command name
                return CompleteCommand(partial);
            }

            // Complete file/directory path
            return CompletePath(partial);
        }

        /// <summary>
        /// Candidates for command-name completion, matched by case-sensitive prefix. Their order
        /// here is the order they are listed when several match.
        /// </summary>
        private static readonly string[] SafeCommandNames = ["cat", "cd", "clear", "date", "echo", "env", "exit", "head", "help", "history", "hostname", "id", "la", "logout", "ls", "ll", "printenv", "pwd", "uname", "whoami"];

        /// <summary>
        /// Command matches are marked as files, so a single match gets a trailing space: `wh`
        /// completes to `whoami `, while `c` matches `cat`, `cd` and `clear` and lists them.
        /// </summary>
        private string CompleteCommand(string @partial)
        {
            if (string.IsNullOrEmpty(@partial))
            {
                return "";
            }

            var matches = SafeCommandNames
                .Where(c => c.StartsWith(@partial, StringComparison.Ordinal))
                .Select(c => (name: c, isDir: false))
                .ToList();

            return ApplyCompletion(@partial, matches);
        }

        /// <summary>
        /// Splits the word at its last slash: the part up to and including the slash is resolved as
        /// the directory to search, and the rest is the name prefix. From home, `Projects/my`
        /// searches `/home/demo/Projects` for names starting with `my`.
        /// </summary>
        private string CompletePath(string @partial)
        {
            string searchDir;
            string partialName;

            if (string.IsNullOrEmpty(@partial))
            {
                searchDir = _currentDir;
                partialName = "";
            }
            else
            {
                var lastSlash = @partial.LastIndexOf('/');
                if (lastSlash >= 0)
                {
                    var dirPart = @partial[..(lastSlash + 1)];
                    partialName = @partial[(lastSlash + 1)..];
                    searchDir = ResolvePath(dirPart);
                }
                else
                {
                    searchDir = _currentDir;
                    partialName = @partial;
                }
            }

            if (!IsDirectory(searchDir))
            {
                // The bell character (byte 7) is sent when the directory part does not resolve to
                // a directory.
                return "\x07"; // Bell
            }

            var entries = GetEntries(searchDir);
            // Dotfiles are offered only when the typed prefix itself starts with a dot, as in a
            // typical shell.
            if (!partialName.StartsWith('.'))
            {
                entries = entries.Where(e => !e.name.StartsWith('.')).ToList();
            }

            var matches = string.IsNullOrEmpty(partialName)
                ? entries
                : entries.Where(e => e.name.StartsWith(partialName, StringComparison.Ordinal)).ToList();

            return ApplyCompletion(partialName, matches);
        }

        /// <summary>
        /// Its prefix argument is only the part being completed, not the whole word, so slicing by
        /// its length gives exactly the characters still to type. The line buffer is extended by
        /// the same text that is echoed, which keeps both in step.
        /// </summary>
        private string ApplyCompletion(string @partial, List<(string name, bool isDir)> matches)
        {
            if (matches.Count == 0)
            {
                return "\x07"; // Bell
            }

            if (matches.Count == 1)
            {
                // Single match — complete directly
                var (name, isDir) = matches[0];
                var remainder = name[@partial.Length..];
                // A directory gets `/` so the user can keep completing inside it; a file or
                // command gets a space.
                remainder += isDir ? "/" : " ";
                _inputBuffer += remainder;
                return remainder;
            }

            // Multiple matches — find common prefix
            var common = FindCommonPrefix(matches.Select(m => m.name).ToList());
            var sb = new StringBuilder();

            // From home, `Doc` matches only `Documents` and completes to `uments/`. `Do` matches
            // `Documents` and `Downloads`, whose common prefix is no longer than `Do`, so the
            // candidates are listed instead.
            if (common.Length > @partial.Length)
            {
                // Complete common prefix
                var extra = common[@partial.Length..];
                _inputBuffer += extra;
                sb.Append(extra);
            }
            else
            {
                // Show all options
                sb.Append("\r\n");
                foreach (var (name, isDir) in matches)
                {
                    if (isDir)
                    {
                        sb.Append($"\x1b[1;34m{name}\x1b[0m  ");
                    }
                    else
                    {
                        sb.Append($"{name}  ");
                    }
                }
                sb.Append("\r\n");
                // After listing on its own lines, the prompt and the unchanged input line are
                // redrawn so the user can keep typing.
                sb.Append(GetPrompt());
                sb.Append(_inputBuffer);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Shrinks the first string to the prefix it shares with each of the others in turn,
        /// comparing ordinal characters and stopping early once nothing is shared. `head` and
        /// `help` give `he`.
        /// </summary>
        private static string FindCommonPrefix(List<string> strings)
        {
            if (strings.Count == 0)
            {
                return "";
            }

            if (strings.Count == 1)
            {
                return strings[0];
            }

            var prefix = strings[0];
            for (int i = 1; i < strings.Count; i++)
            {
                var s = strings[i];
                var maxLen = Math.Min(prefix.Length, s.Length);
                int j = 0;
                while (j < maxLen && prefix[j] == s[j])
                {
                    j++;
                }
                prefix = prefix[..j];
                if (prefix.Length == 0)
                {
                    break;
                }
            }

            return prefix;
        }
        #endregion

        #region Filesystem helpers

        /// <summary>
        /// Turns a user path into the absolute key form the dictionary uses. A leading `~` becomes
        /// the home path, anything not starting with `/` is appended to the current directory, and
        /// the result is normalized. From `/home/demo`, `../../etc` becomes `/home/demo/../../etc`,
        /// then `/etc`.
        /// </summary>
        private string ResolvePath(string path)
        {
            if (path.StartsWith('~'))
            {
                path = HomeDir + path[1..];
            }

            if (!path.StartsWith('/'))
            {
                path = _currentDir + "/" + path;
            }

            // Normalize: resolve . and .. components
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var resolved = new List<string>();

            foreach (var part in parts)
            {
                if (part == ".")
                {
                    continue;
                }
                if (part == "..")
                {
                    // `..` at the root stays at the root, so `cd ../../..` can never leave `/`.
                    if (resolved.Count > 0)
                    {
                        resolved.RemoveAt(resolved.Count - 1);
                    }
                    continue;
                }
                resolved.Add(part);
            }

            // Yields `/` for the root and otherwise a leading slash with no trailing one, matching
            // how every key is written in BuildFileSystem.
            return resolved.Count == 0 ? "/" : "/" + string.Join("/", resolved);
        }

        /// <summary>
        /// A path is a directory if it is stored with a null value, or if any key lies beneath it.
        /// The second rule lets a file key imply its parent directories even without their own
        /// entries.
        /// </summary>
        private bool IsDirectory(string path)
        {
            if (_fs.TryGetValue(path, out var content) && content == null)
            {
                return true; // null value = directory
            }

            // Otherwise a directory if any path lies beneath it
            var prefix = path == "/" ? "/" : path + "/";
            // The prefix ends in `/` so that `/home/demo/Doc` is not taken as a directory just
            // because `/home/demo/Documents` exists.
            return _fs.Keys.Any(k => k.StartsWith(prefix));
        }

        /// <summary>
        /// An exact key lookup, with no implied parents; callers that need directories check
        /// IsDirectory first.
        /// </summary>
        private bool PathExists(string path)
        {
            return _fs.ContainsKey(path);
        }

        private int GetFileSize(string path)
        {
            if (_fs.TryGetValue(path, out var content))
            {
                // The length of the stored string in characters; a directory stored as null counts
                // as 0.
                return content?.Length ?? 0;
            }
            return 0;
        }

        /// <summary>
        /// Scans every key and keeps the first path segment after the directory's prefix. The set
        /// of seen names removes duplicates, so `Projects` and `Projects/my-blazor-app` yield one
        /// `Projects` entry.
        /// </summary>
        private List<(string name, bool isDir)> GetEntries(string dir)
        {
            var prefix = dir == "/" ? "/" : dir + "/";
            var seen = new HashSet<string>();
            var entries = new List<(string name, bool isDir)>();

            foreach (var key in _fs.Keys)
            {
                if (!key.StartsWith(prefix) || key == dir)
                {
                    continue;
                }

                var remainder = key[prefix.Length..];
                var slashIdx = remainder.IndexOf('/');
                var childName = slashIdx >= 0 ? remainder[..slashIdx] : remainder;

                if (childName.Length > 0 && seen.Add(childName))
                {
                    var childPath = prefix + childName;
                    // A child is a directory if its own key holds null, or if the key being
                    // scanned continues past it with another slash.
                    var childIsDir = (_fs.TryGetValue(childPath, out var val) && val == null) || slashIdx >= 0;
                    entries.Add((childName, childIsDir));
                }
            }

            // Dictionary order is not a defined order, so entries are sorted case-insensitively;
            // in home this gives `.bashrc`, `Documents`, `Downloads`, `Projects`, `welcome.txt`.
            entries.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            return entries;
        }

        private static string GetFileName(string path)
        {
            var lastSlash = path.LastIndexOf('/');
            // Returns the text after the last slash, for the single-file form of `ls`.
            return lastSlash >= 0 ? path[(lastSlash + 1)..] : path;
        }

        private static string FormatLongEntry(string name, bool isDir, int size)
        {
            var permissions = isDir ? "drwxr-xr-x" : "-rw-r--r--";
            // Permissions, link count, owner and group are fixed strings that only imitate real
            // `ls -l` output.
            var links = isDir ? 2 : 1;
            var owner = "demo";
            var group = "demo";
            var display = isDir ? $"\x1b[1;34m{name}\x1b[0m" : name;

            // The size is right-aligned in a five-character field; the timestamp is the same fixed
            // text for every entry.
            return $"{permissions}  {links} {owner} {group} {size,5} Feb 17 12:00 {display}";
        }

        /// <summary>
        /// Strip ESC characters to prevent terminal escape injection from reflected input.
        /// </summary>
        private static string EscapeAnsi(string text)
        {
            // Removes only the ESC byte. The rest of a sequence stays as harmless visible text,
            // e.g. `[31m`.
            return text.Replace("\x1b", "");
        }

        #endregion

        #region Fake filesystem

        /// <summary>
        /// Build the read-only fake filesystem.
        /// Keys are absolute paths. Value == null means directory; non-null means file content.
        /// </summary>
        private static Dictionary<string, string?> BuildFileSystem()
        {
            // Keys must be absolute and written without a trailing slash, because ResolvePath
            // produces that form and every lookup is exact. Directories are stored with a null
            // value.
            return new Dictionary<string, string?>
            {
                // Directories
                ["/"] = null,
                ["/home"] = null,
                [HomeDir] = null,
                ["/home/demo/Documents"] = null,
                ["/home/demo/Projects"] = null,
                ["/home/demo/Projects/my-blazor-app"] = null,
                ["/home/demo/Projects/my-blazor-app/Components"] = null,
                ["/home/demo/Projects/my-blazor-app/wwwroot"] = null,
                ["/home/demo/Downloads"] = null,
                ["/etc"] = null,
                ["/tmp"] = null,
                ["/usr"] = null,
                ["/usr/bin"] = null,

                // Home files
                ["/home/demo/.bashrc"] = "# ~/.bashrc\nexport PS1='\\[\\033[32m\\]\\u@rennedex-demo\\[\\033[0m\\]:\\[\\033[34m\\]\\w\\[\\033[0m\\]$ '\nexport EDITOR=nano\nalias ll='ls -la'\nalias la='ls -a'\n",

                ["/home/demo/welcome.txt"] = "===========================================\n  Welcome to Blazor Power Tools Demo!\n===========================================\n\nThis terminal is running in sandbox mode.\nYou can explore the fake filesystem using\ncommands like: ls, cd, cat, pwd\n\nType 'help' for a list of available commands.\n",

                // Documents
                ["/home/demo/Documents/readme.txt"] = "Welcome to Blazor Power Tools!\n\nThis is a demo terminal running in sandbox mode.\nNo real files are accessible from this environment.\n\nVisit https://www.product-site.example for more information.\n",

                ["/home/demo/Documents/getting-started.md"] = "# Getting Started with RennedexTerminalClient\n\n## Installation\n\ndotnet add package Rennedex.PowerTools.Components\n\n## Setup\n\nAdd to your Program.cs:\n\n  using Rennedex.PowerTools.Components.Tools;\n  app.MapRennedexTerminalHub();\n\n## Usage\n\n  <RennedexTerminalClient Height=\"500px\" />\n",

                ["/home/demo/Documents/changelog.txt"] = "Blazor Power Tools - Changelog\n\nv2.1.0 - Terminal themes (Default, Amiga WB 1.3, Amiga WB 3.1, MS-DOS, C64)\nv2.0.0 - Added RennedexTerminalClient component\nv1.5.0 - Image analysis improvements\nv1.4.0 - Animation effects\nv1.3.0 - Browser window size component\nv1.2.0 - Numeric input component\nv1.1.0 - Upload component\nv1.0.0 - Initial release\n",

                // Projects
                ["/home/demo/Projects/my-blazor-app/Program.cs"] = "using Rennedex.PowerTools.Components.Tools;\n\nvar builder = WebApplication.CreateBuilder(args);\nbuilder.Services.AddRazorComponents()\n    .AddInteractiveServerComponents();\nbuilder.Services.AddSignalR();\n\nvar app = builder.Build();\napp.UseStaticFiles();\napp.MapRazorComponents<App>();\napp.MapRennedexTerminalHub();\napp.Run();\n",

                ["/home/demo/Projects/my-blazor-app/App.razor"] = "<Router AppAssembly=\"typeof(App).Assembly\">\n    <Found Context=\"routeData\">\n        <RouteView RouteData=\"routeData\" />\n    </Found>\n</Router>\n",

                ["/home/demo/Projects/my-blazor-app/Components/Terminal.razor"] = "@page \"/terminal\"\n\n<h3>My Terminal</h3>\n<RennedexTerminalClient Height=\"500px\"\n                   Shell=\"/bin/bash\" />\n",

                ["/home/demo/Projects/my-blazor-app/wwwroot/index.html"] = "<!DOCTYPE html>\n<html>\n<head><title>My Blazor App</title></head>\n<body>\n    <div id=\"app\">Loading...</div>\n    <script src=\"_framework/blazor.web.js\"></script>\n</body>\n</html>\n",

                // System files
                ["/etc/hostname"] = "rennedex-demo\n",
                ["/etc/os-release"] = "NAME=\"Blazor Power Tools Demo\"\nVERSION=\"2.0\"\nID=rennedex-demo\nPRETTY_NAME=\"BPT Demo Environment\"\n",
            };
        }
        #endregion
    }
}
