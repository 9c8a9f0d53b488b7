/*
 * Reads the screen cursor position through user32 GetCursorPos, returning (0, 0) when the call
 * fails.
 */
using System.Runtime.InteropServices;

namespace TorlaVel;

internal static class WinMousePos
{
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    private struct POINT { public int X; public int Y; }

    public static (int x, int y) Get()
    {
        if (GetCursorPos(out var p)) return (p.X, p.Y);
        return (0, 0);
    }
}
