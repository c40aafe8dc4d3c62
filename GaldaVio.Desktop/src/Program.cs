/*
 * Runs the Avalonia desktop lifetime and returns its exit code; an escaping exception is logged,
 * printed and yields 1, and any created application is disposed.
 */
using Avalonia;

namespace GaldaVio.Desktop;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        GaldaVioApplication? app = null;
        try
        {
            // Command-line arguments go to the application object, while the lifetime gets an
            // empty array.
            return AppBuilder.Configure(() => app = new GaldaVioApplication(args))
                .UsePlatformDetect()
                .StartWithClassicDesktopLifetime(Array.Empty<string>());
        }
        catch (Exception ex)
        {
            Core.Diagnostics.TechnicalLog.Current?.Error("FATAL_ERROR", ex);
            Console.Error.WriteLine(ex);
            return 1;
        }
        finally
        {
            app?.Dispose();
        }
    }
}
