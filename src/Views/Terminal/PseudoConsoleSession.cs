/*
 * Runs a command line inside a Windows pseudo console and exposes the console's pipe ends as
 * streams. Start creates two anonymous pipes, builds the console on one end of each, and attaches
 * the console to a new process through a one-entry thread attribute list. It then registers a
 * thread-pool wait on the process handle that raises Exited once. Resize acts only after Start has
 * set the console handle, and Dispose releases the same resources in reverse: the wait, the
 * console, both streams, the attribute list and the process and thread handles.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Obbenex.Views.Terminal;

/// <summary>
/// A process attached to a Windows pseudo console (ConPTY): what it writes arrives on
/// <see cref="Output"/>, what is written to <see cref="Input"/> reaches it as typed keys.
/// </summary>
public sealed class PseudoConsoleSession : IDisposable
{
    /// <summary>
    /// Zero before Start and after Dispose; Resize and Dispose check it for that reason.
    /// </summary>
    private IntPtr _console;
    /// <summary>
    /// Native memory holding the attribute list; this object owns it and frees it in Dispose.
    /// </summary>
    private IntPtr _attributes;
    private IntPtr _process;
    private IntPtr _thread;
    /// <summary>
    /// An event whose wait handle is the process handle, used only to learn when the process ends.
    /// </summary>
    private ManualResetEvent? _exitEvent;
    private RegisteredWaitHandle? _exitWait;

    /// <summary>
    /// Stream.Null until Start, so Dispose can dispose both streams even if Start never ran or
    /// failed before creating them.
    /// </summary>
    public Stream Input { get; private set; } = Stream.Null;
    public Stream Output { get; private set; } = Stream.Null;

    /// <summary>Raised on a thread-pool thread when the process ends.</summary>
    public event Action? Exited;

    /// <summary>Creates the console on two pipes and starts <paramref name="commandLine"/> in it.
    /// Throws where the console or the process cannot be created.</summary>
    public void Start(string commandLine, short cols, short rows)
    {
        // The console reads from inputRead and writes to outputWrite; this side keeps the other ends.
        if (!CreatePipe(out var inputRead, out var inputWrite, IntPtr.Zero, 0)
            || !CreatePipe(out var outputRead, out var outputWrite, IntPtr.Zero, 0))
            throw new Win32Exception();
        // The returned HRESULT is kept and checked only after the console-side pipe ends are
        // released, so they are closed whether or not creation succeeded.
        var hr = CreatePseudoConsole(new Coord(cols, rows), inputRead, outputWrite, 0, out _console);
        // The console holds its own copies of its pipe ends.
        inputRead.Dispose();
        outputWrite.Dispose();
        if (hr != 0) throw new Win32Exception(hr);

        // The first call with no list only reports the buffer size needed for one attribute; it
        // fails by design, so its result is ignored.
        var size = IntPtr.Zero;
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        _attributes = Marshal.AllocHGlobal(size);
        // The second call sets up the list in that buffer; the console handle itself is the
        // attribute value, which is why its size is IntPtr.Size.
        if (!InitializeProcThreadAttributeList(_attributes, 1, 0, ref size)
            || !UpdateProcThreadAttribute(_attributes, 0, (IntPtr)ProcThreadAttributePseudoConsole,
                   _console, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
            throw new Win32Exception();

        var startup = new StartupInfoEx { AttributeList = _attributes };
        // cb is the size of the extended struct, which together with the creation flag tells
        // CreateProcessW to read AttributeList.
        startup.StartupInfo.cb = Marshal.SizeOf<StartupInfoEx>();
        // No handles are inherited: the child reaches its console through the attribute, not
        // through the pipes.
        if (!CreateProcessW(null, commandLine, IntPtr.Zero, IntPtr.Zero, false, ExtendedStartupInfoPresent,
                IntPtr.Zero, null, ref startup, out var info))
            throw new Win32Exception();
        _process = info.hProcess;
        _thread = info.hThread;

        // The streams take over this side's pipe handles, so disposing them closes the pipes.
        Input = new FileStream(inputWrite, FileAccess.Write);
        Output = new FileStream(outputRead, FileAccess.Read);

        // The process handle becomes signaled when the process exits; ownsHandle is false so
        // disposing the event leaves that handle for Dispose to close.
        _exitEvent = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(_process, ownsHandle: false) };
        // A timeout of -1 waits without limit, and true makes the callback run at most once.
        _exitWait = ThreadPool.RegisterWaitForSingleObject(_exitEvent, (_, _) => Exited?.Invoke(), null, -1, true);
    }

    public void Resize(short cols, short rows)
    {
        // A no-op before Start and after Dispose.
        if (_console != IntPtr.Zero) ResizePseudoConsole(_console, new Coord(cols, rows));
    }

    /// <summary>Closes the console, which ends its process, and every handle.</summary>
    public void Dispose()
    {
        // The wait is removed before the console closes, so the exit that closing causes is not
        // reported through Exited.
        _exitWait?.Unregister(null);
        _exitWait = null;
        // Each handle is zeroed after release, so a second Dispose skips it.
        if (_console != IntPtr.Zero) { ClosePseudoConsole(_console); _console = IntPtr.Zero; }
        Input.Dispose();
        Output.Dispose();
        if (_attributes != IntPtr.Zero)
        {
            // The list is deleted before the buffer holding it is freed.
            DeleteProcThreadAttributeList(_attributes);
            Marshal.FreeHGlobal(_attributes);
            _attributes = IntPtr.Zero;
        }
        if (_thread != IntPtr.Zero) { CloseHandle(_thread); _thread = IntPtr.Zero; }
        // Closed here rather than by the event, which does not own this handle.
        if (_process != IntPtr.Zero) { CloseHandle(_process); _process = IntPtr.Zero; }
        _exitEvent?.Dispose();
        _exitEvent = null;
    }

    // MARK: - Win32

    private const int ProcThreadAttributePseudoConsole = 0x00020016;
    private const uint ExtendedStartupInfoPresent = 0x00080000;

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct Coord(short x, short y)
    {
        public readonly short X = x;
        public readonly short Y = y;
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
        /// <summary>
        /// StartupInfo comes first, so the extended struct begins with cb like the plain one.
        /// </summary>
        public StartupInfo StartupInfo;
        public IntPtr AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, IntPtr attributes, int size);

    /// <summary>
    /// Returns an HRESULT instead of setting the last error, hence no SetLastError.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr console);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr console, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr console);

    /// <summary>
    /// The size is passed by ref for the two-call pattern in Start.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value,
        IntPtr size, IntPtr previousValue, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(string? application, string commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string? directory,
        ref StartupInfoEx startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
