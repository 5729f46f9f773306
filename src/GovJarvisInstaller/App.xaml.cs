/*
 * Deletes leftover temporary copies of the installer from the temp folder, then reads command-line
 * flags to choose which window to open: uninstall, update or a fresh install. A bare `--uninstall`
 * copies the running executable into the temp folder, starts that copy with `--uninstall-dir` set
 * to this executable's folder, and exits. If that relaunch fails, it opens the uninstall window in
 * place. For `--update`, the target folder comes from the command line, then the per-user
 * uninstall registry key, then the default install folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace GovJarvisInstaller;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Runs before any window opens. The running executable is skipped inside the cleanup, so a
        // temp copy that is executing right now is not deleted.
        CleanupStaleTempBinaries();

        var uninstallRequested = false;
        string? uninstallDir = null;

        var updateRequested = false;
        string? installDir = null;

        // Each value flag accepts both `--flag value` and `--flag=value`. Later occurrences
        // overwrite earlier ones, and unknown arguments are ignored. Values are trimmed and
        // stripped of surrounding quotes, so `"C:\Apps\X"` becomes `C:\Apps\X`.
        var args = e.Args ?? Array.Empty<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i]?.Trim() ?? string.Empty;

            if (string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase))
            {
                uninstallRequested = true;
                continue;
            }

            if (string.Equals(arg, "--uninstall-dir", StringComparison.OrdinalIgnoreCase))
            {
                // Only a non-blank next argument is taken as the value and skipped over. A blank
                // or missing one leaves the value unset.
                if (i + 1 < args.Length && !string.IsNullOrWhiteSpace(args[i + 1]))
                {
                    uninstallDir = args[i + 1].Trim().Trim('"');
                    i++;
                }

                continue;
            }

            if (arg.StartsWith("--uninstall-dir=", StringComparison.OrdinalIgnoreCase))
            {
                uninstallDir = arg.Substring("--uninstall-dir=".Length).Trim().Trim('"');
                continue;
            }

            if (string.Equals(arg, "--update", StringComparison.OrdinalIgnoreCase))
            {
                updateRequested = true;
                continue;
            }

            if (string.Equals(arg, "--install-dir", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Length && !string.IsNullOrWhiteSpace(args[i + 1]))
                {
                    installDir = args[i + 1].Trim().Trim('"');
                    i++;
                }

                continue;
            }

            if (arg.StartsWith("--install-dir=", StringComparison.OrdinalIgnoreCase))
            {
                installDir = arg.Substring("--install-dir=".Length).Trim().Trim('"');
                continue;
            }
        }

        // An explicit uninstall folder wins even without `--uninstall` and goes to the branch
        // below. Any uninstall request takes precedence over `--update`.
        if (uninstallRequested && string.IsNullOrWhiteSpace(uninstallDir))
        {
            // On success this process exits with code 0, leaving only the temp copy running. That
            // copy receives `--uninstall-dir`, so it opens the window directly instead of
            // relaunching again.
            if (TryRelaunchUninstallerFromTemp())
            {
                Shutdown(0);
                return;
            }

            // Fallback to previous behavior if relaunch failed
            var fallbackUninstallDir = string.IsNullOrWhiteSpace(Environment.ProcessPath)
                ? null
                : Path.GetDirectoryName(Environment.ProcessPath);
            // Covers both a missing process path and one with no directory part.
            fallbackUninstallDir ??= InstallerConstants.GetDefaultInstallDir();

            var fallbackUninstallWindow = new UninstallWindow(fallbackUninstallDir);
            MainWindow = fallbackUninstallWindow;
            fallbackUninstallWindow.Show();
            return;
        }

        if (!string.IsNullOrWhiteSpace(uninstallDir))
        {
            var uninstallWindow = new UninstallWindow(uninstallDir);
            MainWindow = uninstallWindow;
            uninstallWindow.Show();
            return;
        }

        if (updateRequested)
        {
            var resolvedInstallDir = ResolveUpdateInstallDir(installDir);
            var updateWindow = new MainWindow(resolvedInstallDir);
            MainWindow = updateWindow;
            updateWindow.Show();
            return;
        }

        // A null folder tells MainWindow this is a fresh install rather than an update.
        var mainWindow = new MainWindow(null);
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    /// <summary>
    /// Resolution order: the command-line value, then `InstallLocation` from the HKCU uninstall
    /// key, then the default per-user folder.
    /// </summary>
    private static string ResolveUpdateInstallDir(string? cliInstallDir)
    {
        if (!string.IsNullOrWhiteSpace(cliInstallDir))
            return cliInstallDir;

        try
        {
            // Opened read-only. A missing key yields null and falls through to the default.
            using var key = Registry.CurrentUser.OpenSubKey(InstallerConstants.UninstallRegistryPath, false);
            var fromRegistry = key?.GetValue("InstallLocation") as string;
            if (!string.IsNullOrWhiteSpace(fromRegistry))
                return fromRegistry.Trim().Trim('"');
        }
        catch
        {
            // ignore registry errors and fall back to default path
        }

        return InstallerConstants.GetDefaultInstallDir();
    }

    private static bool TryRelaunchUninstallerFromTemp()
    {
        try
        {
            var currentExe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
                return false;

            var installDir = Path.GetDirectoryName(currentExe);
            if (string.IsNullOrWhiteSpace(installDir))
                return false;

            // The "N" GUID format gives 32 hex digits without dashes, so every copy has a unique
            // name. The prefix matches a cleanup pattern, so a later startup removes the copy.
            var tempCopy = Path.Combine(
                Path.GetTempPath(),
                $"{InstallerConstants.TempUninstallerPrefix}{Guid.NewGuid():N}.exe");

            File.Copy(currentExe, tempCopy, overwrite: true);

            var psi = new ProcessStartInfo
            {
                FileName = tempCopy,
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = false
            };
            // ArgumentList quotes each entry, so an install folder containing spaces arrives as a
            // single argument.
            psi.ArgumentList.Add("--uninstall-dir");
            psi.ArgumentList.Add(installDir);

            // Returns true as soon as the copy starts; it does not wait for it to finish.
            return Process.Start(psi) is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes matching `.exe` files only in the temp folder itself, not in subfolders. Failures
    /// are swallowed at every level, so startup is never blocked.
    /// </summary>
    private static void CleanupStaleTempBinaries()
    {
        try
        {
            var currentExe = string.Empty;
            if (!string.IsNullOrWhiteSpace(Environment.ProcessPath))
            {
                // Normalised to a full path so it compares reliably, ignoring case, with each
                // found file's full path.
                currentExe = Path.GetFullPath(Environment.ProcessPath);
            }

            var tempDir = Path.GetTempPath();
            string[] patterns = new[]
            {
                $"{InstallerConstants.TempUninstallerPrefix}*.exe",
                $"{InstallerConstants.TempUpdatePrefix}*.exe",
                $"{InstallerConstants.LegacyTempUpdatePrefix}*.exe"
            };

            foreach (var pattern in patterns)
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(tempDir, pattern, SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    // If one pattern's search fails, the remaining patterns are still tried.
                    continue;
                }

                foreach (var file in files)
                {
                    try
                    {
                        var full = Path.GetFullPath(file);
                        if (!string.IsNullOrEmpty(currentExe) &&
                            string.Equals(full, currentExe, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        File.Delete(full);
                    }
                    catch
                    {
                        // another installer/uninstaller instance can still hold the file lock
                    }
                }
            }
        }
        catch
        {
            // startup cleanup is best-effort
        }
    }
}
