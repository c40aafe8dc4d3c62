/*
 * Starts the built launcher from a temporary folder that holds only the launcher's own files. It
 * checks that the launcher fails with exit code 1 and writes a message on standard error when its
 * app folder is missing.
 */
using System.Diagnostics;

namespace GaldaVio.Tests;

public class LauncherTests
{
    [Fact]
    public void WithoutAppFolderTheLauncherSaysSoAndExitsOne()
    {
        // Example: a test base directory ending in bin/Debug/net10.0/ is trimmed to .../net10.0,
        // whose parent is "Debug". The launcher is then taken from
        // GaldaVio.Launcher/bin/Debug/net10.0.
        var built = Path.Combine(PluginTests.RepoRoot, "GaldaVio.Launcher", "bin",
            new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name, "net10.0");
        var root = Directory.CreateTempSubdirectory("galdavio-launcher-").FullName;
        try
        {
            foreach (var file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
            var launcher = Path.Combine(root, OperatingSystem.IsWindows() ? "GaldaVio.Launcher.exe" : "GaldaVio.Launcher");
            using var process = Process.Start(new ProcessStartInfo(launcher) { RedirectStandardError = true })!;
            // Standard error is read to the end before waiting, so a full pipe cannot block the
            // process.
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(1, process.ExitCode);
            // The expected message spells the path with a backslash on every platform.
            Assert.Contains("GaldaVio: app\\GaldaVio.Desktop.exe was not found next to this launcher.", error);
        }
        finally { Directory.Delete(root, true); }
    }
}
