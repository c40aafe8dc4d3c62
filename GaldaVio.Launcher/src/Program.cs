/*
 * Starts app\GaldaVio.Desktop.exe from the folder that holds the running executable, using app as
 * its working directory. It returns exit code 0 once a process has started, or 1 on any failure,
 * and each failure is shown in an error message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace GaldaVio.Launcher;

internal static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint window, string text, string caption, uint type);

    [STAThread]
    private static int Main()
    {
        var launcher = Environment.ProcessPath;
        var folder = launcher == null ? null : Path.GetDirectoryName(launcher);
        if (string.IsNullOrEmpty(folder))
        {
            Error("GaldaVio: the launcher location could not be determined.");
            return 1;
        }

        var appFolder = Path.Combine(folder, "app");
        var exe = Path.Combine(appFolder, "GaldaVio.Desktop.exe");
        if (!File.Exists(exe))
        {
            Error("GaldaVio: app\\GaldaVio.Desktop.exe was not found next to this launcher." +
                  "\r\n" + exe);
            return 1;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = appFolder
            });
            // Returns as soon as the child starts, without waiting for it to exit. Disposing the
            // Process handle does not stop the child.
            return process == null ? 1 : 0;
        }
        catch (Exception ex)
        {
            Error("GaldaVio could not be started: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// 0x10 is MB_ICONERROR, which shows an OK-only box with no owner window.
    /// </summary>
    private static void Error(string message) => MessageBoxW(nint.Zero, message, "GaldaVio", 0x10);
}
