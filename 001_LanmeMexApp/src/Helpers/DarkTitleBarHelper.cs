using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LanmeMex.App.Helpers;

/// <summary>
/// Applies Windows 10/11's "immersive dark mode" attribute to a native window
/// handle so the system title bar (min/max/close) follows the app's theme
/// instead of staying the OS default. Uses <c>DwmSetWindowAttribute</c> via
/// P/Invoke — pure BCL + Win32, no third-party library.
/// </summary>
/// <remarks>
/// The attribute can only be set once WPF has created the HWND. Calling
/// <see cref="Apply"/> before then defers the call until the window raises
/// <c>SourceInitialized</c>.
///
/// <para>The attribute constant is <c>20</c> for Windows 10 2004+ /
/// Windows 11; older builds (Win10 1809–2002) used <c>19</c>. If setting
/// <c>20</c> fails, <c>19</c> is tried, so dark mode still applies on the
/// legacy sub-build instead of silently no-oping.</para>
/// </remarks>
internal static class DarkTitleBarHelper
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaUseImmersiveDarkModeLegacy = 19;

    [DllImport("dwmapi.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>Set by <see cref="IThemeService.Apply"/>.</summary>
    public static bool UseDark { get; set; }

    /// <summary>
    /// Toggles the immersive-dark-mode attribute on <paramref name="window"/>'s
    /// HWND. If the handle isn't materialised yet (the window hasn't fired
    /// <c>SourceInitialized</c>), subscribes the call so it runs as soon as
    /// the OS hands one out.
    /// </summary>
    public static void Apply(Window window)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            // Each call made before the handle exists adds one more handler. When it runs the
            // handle is set, so the retry goes straight to the DWM call.
            window.SourceInitialized += (_, _) => Apply(window);
            return;
        }

        // The attribute takes a 4-byte BOOL: 1 enables dark and 0 restores the light bar, so
        // switching back to Light works too.
        int dark = UseDark ? 1 : 0;
        // Any nonzero HRESULT counts as failure here and triggers the legacy attempt.
        int hr = DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
        if (hr != 0)
        {
            // Older builds: try the pre-20 attribute. Result is informational
            // — there's nothing the caller can do if this also fails.
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeLegacy, ref dark, sizeof(int));
        }
    }

    /// <summary>
    /// Walks every window currently open and reapplies the dark title bar.
    /// Called when the theme is applied.
    /// </summary>
    public static void ApplyToAllOpenWindows()
    {
        // Only windows in this collection at call time are updated. A window opened later needs
        // its own Apply call to pick up UseDark.
        foreach (Window window in System.Windows.Application.Current.Windows)
        {
            Apply(window);
        }
    }
}
