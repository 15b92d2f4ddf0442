using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CaptainsDeck.App.Terminal;

/// <summary>
/// A shell running in a Windows pseudo console (ConPTY): what the shell writes comes out of
/// <see cref="Output"/> as text with its escape sequences, keystrokes go in through
/// <see cref="Write"/>, and the console is told its size in character cells.
/// </summary>
public sealed class ConPty : IDisposable
{
    private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private static readonly nint PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

    private nint _console;
    private nint _attributes;
    private SafeFileHandle? _input;       // our end: what we write the shell reads
    private SafeFileHandle? _output;      // our end: what the shell writes we read
    private FileStream? _writer;
    private PROCESS_INFORMATION _process;
    private bool _disposed;
    private readonly object _gate = new();

    /// <summary>Raised on a background thread with each piece of output.</summary>
    public event Action<string>? Output;
    /// <summary>Raised on a background thread with the shell's exit code.</summary>
    public event Action<int>? Exited;

    public int ProcessId => _process.dwProcessId;

    /// <summary>PowerShell 7 when installed, else Windows PowerShell.</summary>
    public static string DefaultShell()
    {
        var pwsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe");
        if (File.Exists(pwsh)) return "\"" + pwsh + "\" -NoLogo";
        var onPath = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Path.Combine(d.Trim('"'), "pwsh.exe")).FirstOrDefault(File.Exists);
        return onPath != null ? "\"" + onPath + "\" -NoLogo" : "powershell.exe -NoLogo";
    }

    /// <summary>Starts <paramref name="cmdLine"/> in a new pseudo console of cols × rows cells, in
    /// <paramref name="cwd"/> (the user's profile when null). Throws Win32Exception when Windows
    /// refuses.</summary>
    public void Start(string cmdLine, string? cwd, short cols, short rows)
    {
        if (!CreatePipe(out var shellIn, out _input, 0, 0) || !CreatePipe(out _output, out var shellOut, 0, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using (shellIn)
        using (shellOut)
        {
            int hr = CreatePseudoConsole(new COORD(Math.Max((short)1, cols), Math.Max((short)1, rows)), shellIn, shellOut, 0, out _console);
            if (hr != 0) throw new Win32Exception(hr);

            // The attribute list that ties the new process to the pseudo console.
            nint size = 0;
            InitializeProcThreadAttributeList(0, 1, 0, ref size);
            _attributes = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(_attributes, 1, 0, ref size)
                || !UpdateProcThreadAttribute(_attributes, 0, PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, _console, nint.Size, 0, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            var startup = new STARTUPINFOEX { lpAttributeList = _attributes };
            startup.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();
            var dir = cwd != null && Directory.Exists(cwd) ? cwd : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!CreateProcessW(null, new StringBuilder(cmdLine), 0, 0, false,
                    EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT, 0, dir, ref startup, out _process))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // The console now holds its own copies of the shell's pipe ends, closed above.
        _writer = new FileStream(_input, FileAccess.Write, 1);
        var reader = new Thread(ReadLoop) { IsBackground = true, Name = "ConPty output" };
        reader.Start(new FileStream(_output, FileAccess.Read, 1));
        var waiter = new Thread(WaitForExit) { IsBackground = true, Name = "ConPty exit" };
        waiter.Start();
    }

    public void Resize(short cols, short rows)
    {
        if (_console != 0 && !_disposed) ResizePseudoConsole(_console, new COORD(Math.Max((short)1, cols), Math.Max((short)1, rows)));
    }

    /// <summary>Sends keystrokes (text and escape sequences) to the shell.</summary>
    public void Write(string text)
    {
        if (_writer == null || _disposed) return;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _writer.Write(bytes, 0, bytes.Length);
            _writer.Flush();
        }
        catch (IOException) { }   // the shell has gone; Exited tells the view
    }

    private void ReadLoop(object? state)
    {
        using var stream = (FileStream)state!;
        // A decoder keeps a UTF-8 character split across two reads whole.
        var decoder = Encoding.UTF8.GetDecoder();
        var bytes = new byte[16 * 1024];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
        try
        {
            int n;
            while ((n = stream.Read(bytes, 0, bytes.Length)) > 0)
            {
                int count = decoder.GetChars(bytes, 0, n, chars, 0);
                if (count > 0) Output?.Invoke(new string(chars, 0, count));
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private void WaitForExit()
    {
        WaitForSingleObject(_process.hProcess, uint.MaxValue);
        GetExitCodeProcess(_process.hProcess, out var code);
        if (!_disposed) Exited?.Invoke((int)code);
        // Closing the console ends the output pipe, which ends the reader.
        Dispose();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        if (_console != 0) ClosePseudoConsole(_console);
        _writer?.Dispose();
        _input?.Dispose();
        if (_attributes != 0)
        {
            DeleteProcThreadAttributeList(_attributes);
            Marshal.FreeHGlobal(_attributes);
        }
        if (_process.hThread != 0) CloseHandle(_process.hThread);
        if (_process.hProcess != 0) CloseHandle(_process.hProcess);
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct COORD(short x, short y)
    {
        public readonly short X = x;
        public readonly short Y = y;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct STARTUPINFOEX
    {
        public STARTUPINFO StartupInfo;
        public nint lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, nint attributes, int size);
    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(COORD size, SafeFileHandle input, SafeFileHandle output, uint flags, out nint console);
    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(nint console, COORD size);
    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(nint console);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute, nint value, nint size, nint previous, nint returnSize);
    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(nint list);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(string? application, StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint flags, nint environment, string? directory, ref STARTUPINFOEX startup, out PROCESS_INFORMATION info);
    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(nint process, out uint code);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
