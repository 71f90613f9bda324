/*
 * Turns on ANSI escape-sequence handling for the Windows console's standard output and error
 * streams by reading each stream's console mode through kernel32 and writing it back with extra
 * flags.
 */
using System.Runtime.InteropServices;

namespace MelviFen.Frontend;

internal static class ConsoleFix
{
    #region Native constants
    private const int STD_OUTPUT_HANDLE = -11;
    private const int STD_ERROR_HANDLE = -12;
    private const uint ENABLE_VIRTUAL_TERMINAL_PROCESSING = 0x0004;
    private const uint DISABLE_NEWLINE_AUTO_RETURN = 0x0008;
    #endregion

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleMode(nint hConsoleHandle, out uint lpMode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleMode(nint hConsoleHandle, uint dwMode);

    /// <summary>
    /// Enable VT (ANSI escape sequence) processing on Windows Console.
    /// Call this BEFORE Terminal.Gui Application.Init().
    /// </summary>
    public static void EnableVirtualTerminal()
    {
        // Each stream is handled on its own, so a redirected output stream does not stop standard
        // error from being enabled.
        EnableVirtualTerminalForHandle(STD_OUTPUT_HANDLE);
        EnableVirtualTerminalForHandle(STD_ERROR_HANDLE);
    }

    internal static void EnableVirtualTerminalForHandle(int handleId)
    {
        var handle = GetStdHandle(handleId);
        if (!GetConsoleMode(handle, out var mode))
            return; // Not a console (e.g. redirected to file)

        // The flags are ORed into the current mode so the other mode bits stay set; the result is
        // not checked, so a rejected mode goes unreported.
        SetConsoleMode(handle, mode | ENABLE_VIRTUAL_TERMINAL_PROCESSING | DISABLE_NEWLINE_AUTO_RETURN);
    }
}
