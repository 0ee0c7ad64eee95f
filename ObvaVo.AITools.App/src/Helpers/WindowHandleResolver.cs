using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// The host's automation object reports the handle of its hidden application window; dialogs need
/// the visible main form (class TQTMainForm) of the same process as their owner.
/// </summary>
public static class WindowHandleResolver
{
    private const string MainFormClass = "TQTMainForm";
    private const string HostProcessName = "ObvaVo";

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

    /// <summary>
    /// The visible main form of the process that owns <paramref name="obvaVoComHandle"/>; the handle
    /// itself when it is already visible and no main form is found; zero when nothing fits.
    /// </summary>
    public static IntPtr Resolve(IntPtr obvaVoComHandle)
    {
        if (obvaVoComHandle == IntPtr.Zero) return IntPtr.Zero;
        try
        {
            GetWindowThreadProcessId(obvaVoComHandle, out var pid);
            if (pid == 0) return IntPtr.Zero;

            var mainForm = IntPtr.Zero;
            var anyVisible = IntPtr.Zero;
            EnumWindows((hWnd, _) =>
            {
                GetWindowThreadProcessId(hWnd, out var windowPid);
                if (windowPid != pid || !IsWindowVisible(hWnd)) return true;
                if (anyVisible == IntPtr.Zero) anyVisible = hWnd;
                var name = new StringBuilder(256);
                GetClassName(hWnd, name, name.Capacity);
                if (name.ToString() != MainFormClass) return true;
                mainForm = hWnd;
                return false;
            }, IntPtr.Zero);

            if (mainForm != IntPtr.Zero) return mainForm;
            return IsWindowVisible(obvaVoComHandle) ? obvaVoComHandle : anyVisible;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>The running host processes; the caller disposes them.</summary>
    public static Process[] FindObvaVoProcesses() => Process.GetProcessesByName(HostProcessName);
}
