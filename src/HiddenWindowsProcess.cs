using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Toolkit720;

/// <summary>
/// Wraps a process handle so callers can wait on it like any WaitHandle. It also owns the hidden
/// desktop the process runs on.
/// </summary>
sealed class HiddenWindowsProcess : WaitHandle
{
    private const uint DesktopCreateWindow = 0x0002;
    private const uint StartfUseShowWindow = 0x00000001;
    private const uint StartfForceOffFeedback = 0x00000080;
    private const ushort SwHide = 0;
    private readonly SafeDesktopHandle desktop;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeDesktopHandle CreateDesktop(string name, string? device, nint deviceMode,
        uint flags, uint access, nint attributes);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetThreadDesktop(uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(nint desktop);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint desktop);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcess(string executable, StringBuilder commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint flags,
        nint environment, string? workingDirectory, ref StartupInfo startup, out ProcessInformation process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeWaitHandle process, out int exitCode);

    private HiddenWindowsProcess(ProcessInformation process, SafeDesktopHandle desktop)
    {
        SafeWaitHandle = new SafeWaitHandle(process.Process, true);
        Id = process.ProcessId;
        this.desktop = desktop;
    }

    public uint Id { get; }

    /// <summary>
    /// While the process is still running, Win32 reports STILL_ACTIVE (259) rather than a real exit
    /// code.
    /// </summary>
    public int ExitCode
    {
        get
        {
            if (!GetExitCodeProcess(SafeWaitHandle, out int exitCode))
                throw new Win32Exception();
            return exitCode;
        }
    }

    public static HiddenWindowsProcess Start(ProcessStartInfo start)
    {
        // A fresh GUID per start gives each process its own desktop, so parallel starts never
        // share one.
        string name = "720Toolkit-" + Guid.NewGuid().ToString("N");
        IntPtr initialDesktop = GetThreadDesktop(GetCurrentThreadId());
        if (initialDesktop == IntPtr.Zero) throw new Win32Exception();

        // The only access requested is permission to create windows on the desktop.
        var hiddenDesktop = CreateDesktop(name, null, 0, 0, DesktopCreateWindow, 0);
        try
        {
            if (hiddenDesktop.IsInvalid) throw new Win32Exception();
            // If the calling thread's desktop changed, it is set back to the original. If that
            // fails, the call throws and the catch releases the hidden desktop.
            if (GetThreadDesktop(GetCurrentThreadId()) != initialDesktop
                && !SetThreadDesktop(initialDesktop))
            {
                throw new Win32Exception();
            }

            // STARTF_USESHOWWINDOW makes SwHide take effect, and the feedback flag stops the busy
            // cursor from showing.
            var startup = new StartupInfo
            {
                Size = (uint)Marshal.SizeOf<StartupInfo>(),
                Desktop = name,
                Flags = StartfUseShowWindow | StartfForceOffFeedback,
                ShowWindow = SwHide
            };
            // Only FileName and ArgumentList are used, so ProcessStartInfo.Arguments is ignored.
            var commandLine = new StringBuilder();
            AppendArgument(commandLine, start.FileName);
            foreach (string argument in start.ArgumentList)
            {
                commandLine.Append(' ');
                AppendArgument(commandLine, argument);
            }
            // CreateProcessW may write into the command-line buffer, which is why it is a
            // StringBuilder rather than a string.
            if (!CreateProcess(start.FileName, commandLine, 0, 0, false, 0, 0,
                string.IsNullOrEmpty(start.WorkingDirectory) ? null : start.WorkingDirectory, ref startup, out ProcessInformation process))
            {
                throw new Win32Exception();
            }
            // The thread handle is closed at once; only the process handle is kept.
            using var thread = new SafeWaitHandle(process.Thread, true);
            return new HiddenWindowsProcess(process, hiddenDesktop);
        }
        catch
        {
            hiddenDesktop.Dispose();
            throw;
        }
    }

    public async Task WaitForExitAsync()
    {
        // Runs continuations asynchronously so awaiters don't run on the thread-pool wait
        // callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = ThreadPool.RegisterWaitForSingleObject(this,
            static (state, _) => ((TaskCompletionSource)state!).SetResult(), completion,
            Timeout.Infinite, true);
        try
        {
            await completion.Task.ConfigureAwait(false);
        }
        finally
        {
            registration.Unregister(null);
        }
    }

    protected override void Dispose(bool explicitDisposing)
    {
        base.Dispose(explicitDisposing);
        if (explicitDisposing) desktop.Dispose();
    }

    /// <summary>
    /// Quotes the argument so it round-trips through the standard Windows argv parsing. a\"b
    /// becomes "a\\\"b", C:\d\ becomes "C:\d\\", and an empty argument becomes "".
    /// </summary>
    private static void AppendArgument(StringBuilder commandLine, string argument)
    {
        commandLine.Append('"');
        int backslashes = 0;
        foreach (char character in argument)
        {
            if (character == '\\')
            {
                backslashes++;
            }
            else
            {
                commandLine.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                commandLine.Append(character);
                backslashes = 0;
            }
        }
        commandLine.Append('\\', backslashes * 2).Append('"');
    }

    private sealed class SafeDesktopHandle(): SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        protected override bool ReleaseHandle() => CloseDesktop(handle);
    }

    private struct ProcessInformation
    {
        public nint Process;
        public nint Thread;
        public uint ProcessId;
        public uint ThreadId;
    }

    /// <summary>
    /// The field order must match STARTUPINFOW, because Size is taken from the marshalled layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public uint Size;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public uint X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public ushort ShowWindow, ReservedLength;
        public nint ReservedData, StandardInput, StandardOutput, StandardError;
    }
}
