using System.Runtime.InteropServices;

namespace VelraRa;

/// <summary>
/// On Windows the client gives itself a hidden console that the core shares, so that StopCore can
/// send the core CTRL_BREAK and let it remove its TUN adapter. The client ignores that break itself.
/// Elsewhere Ready is false and SendBreak returns false, so StopCore kills the core.
/// </summary>
static class WinConsole
{
    const uint CtrlCEvent = 0, CtrlBreakEvent = 1;
    const int SwHide = 0;

    delegate bool ConsoleCtrlHandler(uint ctrlType);

    // Kept in a field so that the delegate handed to Windows is never collected.
    static readonly ConsoleCtrlHandler Handler = ctrlType => ctrlType is CtrlCEvent or CtrlBreakEvent;

    public static bool Ready { get; } = OperatingSystem.IsWindows() && Allocate();

    static bool Allocate()
    {
        try
        {
            if (!AllocConsole()) return false;
            var window = GetConsoleWindow();
            if (window != IntPtr.Zero) ShowWindow(window, SwHide);
            return SetConsoleCtrlHandler(Handler, true);
        }
        catch { return false; }
    }

    /// <summary>Sends CTRL_BREAK to every process on the shared console, the core among them.</summary>
    public static bool SendBreak() => Ready && GenerateConsoleCtrlEvent(CtrlBreakEvent, 0);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    static extern IntPtr GetConsoleWindow();

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetConsoleCtrlHandler(ConsoleCtrlHandler handler, bool add);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);
}
