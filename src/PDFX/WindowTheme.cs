/*
 * Sets DWM attributes on a window's native handle: the dark title bar flag, and a corner
 * preference that is square when maximized and rounded otherwise.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PDFX;

/// <summary>Dark title bar and rounded corners through DWM; on systems without them nothing happens.</summary>
static class WindowTheme
{
    const int ImmersiveDarkMode = 20, CornerPreference = 33, DoNotRound = 1, Round = 2;

    internal static void Apply(Window window, bool dark) => Set(window, ImmersiveDarkMode, dark ? 1 : 0);

    internal static void RoundCorners(Window window) =>
        Set(window, CornerPreference, window.WindowState == WindowState.Maximized ? DoNotRound : Round);

    static void Set(Window window, int attribute, int value)
    {
        IntPtr handle = new WindowInteropHelper(window).Handle;
        // Before the native window exists the handle is zero and nothing is set, so callers must
        // apply the attribute again once it exists.
        if (handle == IntPtr.Zero) return;
        // A missing dwmapi.dll or export is ignored, and the returned HRESULT is discarded.
        try { DwmSetWindowAttribute(handle, attribute, ref value, sizeof(int)); }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { }
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
