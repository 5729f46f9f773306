/*
 * Runs a three-step WPF uninstall wizard: confirm, progress, then done. On step 1 the primary
 * button reads the user-data checkbox, moves to step 2 and awaits RunUninstallationAsync. That
 * method runs each removal stage on a thread-pool thread through Task.Run and updates progress
 * through the dispatcher between stages: it stops processes, deletes shortcuts, cleans registry
 * entries, deletes the install folder once it passes a check, and optionally deletes user-data
 * folders. The fields _currentStep, _isUninstalling and _uninstallFinished are shared state, which
 * UpdateStepVisuals reads to choose panels and button states. The close and cancel handlers also
 * read them to refuse closing mid-run.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;

namespace GovJarvisInstaller;

public partial class UninstallWindow : Window
{
    /// <summary>
    /// Resolved once in the constructor; a blank argument falls back to the default install
    /// directory, otherwise surrounding whitespace is trimmed.
    /// </summary>
    private readonly string _installDir;

    /// <summary>
    /// 1 is confirm, 2 is progress, 3 is done; UpdateStepVisuals treats any value other than 1 or 2
    /// like step 3 for the buttons.
    /// </summary>
    private int _currentStep = 1;
    private bool _isUninstalling;
    /// <summary>
    /// Set to true on both success and failure, so after an error the step-2 primary button becomes
    /// an enabled close button.
    /// </summary>
    private bool _uninstallFinished;

    public UninstallWindow(string installDir)
    {
        _installDir = string.IsNullOrWhiteSpace(installDir) ? InstallerConstants.GetDefaultInstallDir() : installDir.Trim();

        // Must run before the next two calls, which write to named elements created by the XAML.
        InitializeComponent();

        LoadBrandedIconsSafe();
        UpdateStepVisuals();
    }

    private void LoadBrandedIconsSafe()
    {
        try
        {
            // OnLoad decodes the image at EndInit, and Freeze makes the bitmap immutable so both
            // brushes can share one instance.
            var iconUri = new Uri("pack://application:,,,/Assets/icon.png", UriKind.Absolute);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = iconUri;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();

            HeaderLogoBrush.ImageSource = bitmap;
            ConfirmLogoBrush.ImageSource = bitmap;
        }
        catch
        {
            // If the packed icon cannot be loaded, the logo areas fall back to plain dark
            // backgrounds instead of failing window construction.
            HeaderLogoBorder.Background = new SolidColorBrush(Color.FromRgb(28, 28, 33));
            ConfirmLogoBorder.Background = new SolidColorBrush(Color.FromRgb(22, 22, 26));
        }
    }

    private void RootBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws when the left button is no longer pressed, so the exception is
            // swallowed.
            try { DragMove(); } catch { }
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing is ignored while stages are running so the removal sequence is not cut off
        // halfway.
        if (_isUninstalling)
        {
            return;
        }

        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isUninstalling)
        {
            return;
        }

        Close();
    }

    private async void PrimaryActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isUninstalling)
        {
            return;
        }

        if (_currentStep == 1)
        {
            // IsChecked is a nullable bool; an indeterminate (null) state counts as not checked,
            // and the value is captured before the step changes.
            bool removeUserData = RemoveUserDataCheckBox.IsChecked ?? false;

            _currentStep = 2;
            UpdateStepVisuals();

            await RunUninstallationAsync(removeUserData);
            return;
        }

        // Outside step 1 the button only closes the window after a run has ended, whether it
        // succeeded or failed.
        if (_uninstallFinished)
        {
            Close();
        }
    }

    private void UpdateStepVisuals()
    {
        StepConfirmPanel.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        StepProgressPanel.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        StepDonePanel.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

        // FindResource throws if the key is missing; the inactive brush is built anew on every
        // call.
        var accentBrush = (Brush)FindResource("AccentOrangeBrush");
        var inactiveBrush = new SolidColorBrush(Color.FromRgb(46, 46, 54));

        StepDot1.Background = _currentStep == 1 ? accentBrush : inactiveBrush;
        // The active dot is widened to 24 while the other two stay at 10, so the current step
        // stands out.
        StepDot1.Width = _currentStep == 1 ? 24 : 10;

        StepDot2.Background = _currentStep == 2 ? accentBrush : inactiveBrush;
        StepDot2.Width = _currentStep == 2 ? 24 : 10;

        StepDot3.Background = _currentStep == 3 ? accentBrush : inactiveBrush;
        StepDot3.Width = _currentStep == 3 ? 24 : 10;

        StepLabelText.Text = $"Шаг {_currentStep} из 3";

        if (_currentStep == 1)
        {
            CancelButton.Visibility = Visibility.Visible;
            CancelButton.IsEnabled = true;

            PrimaryActionButton.Visibility = Visibility.Visible;
            PrimaryActionButton.IsEnabled = true;
            PrimaryActionButton.Style = (Style)FindResource("GtaDangerButtonStyle");
            PrimaryActionButton.Content = "Удалить";
        }
        else if (_currentStep == 2)
        {
            CancelButton.Visibility = Visibility.Collapsed;

            PrimaryActionButton.Visibility = Visibility.Visible;
            // A failed run stays on step 2 with _uninstallFinished true, which gives an enabled
            // close button here.
            PrimaryActionButton.IsEnabled = _uninstallFinished;
            PrimaryActionButton.Style = (Style)FindResource("GtaPrimaryButtonStyle");
            PrimaryActionButton.Content = _uninstallFinished ? "Закрыть" : "Удаление...";
        }
        else
        {
            CancelButton.Visibility = Visibility.Collapsed;

            PrimaryActionButton.Visibility = Visibility.Visible;
            PrimaryActionButton.IsEnabled = true;
            PrimaryActionButton.Style = (Style)FindResource("GtaPrimaryButtonStyle");
            PrimaryActionButton.Content = "Закрыть";
        }
    }

    /// <summary>
    /// Marshals to the UI thread with Dispatcher.InvokeAsync, so the returned Task completes once
    /// the controls are updated. Percent is clamped to 0..100 and rounded with Math.Round: -3 shows
    /// "0%", and 82.5 shows "82%" because midpoints round to even. A null subText leaves the
    /// previous line unchanged.
    /// </summary>
    private Task UpdateProgressUiAsync(double percent, string stage, string? subText = null)
    {
        return Dispatcher.InvokeAsync(() =>
        {
            double clampedPercent = Math.Max(0, Math.Min(100, percent));
            UninstallProgressBar.Value = clampedPercent;
            ProgressPercentText.Text = $"{(int)Math.Round(clampedPercent)}%";
            ProgressStageText.Text = stage;

            if (subText != null)
            {
                UninstallSubText.Text = subText;
            }
        }).Task;
    }

    /// <summary>
    /// Stages advance the bar to 15, 40, 62, 82, then 94 only when user data is removed, and
    /// finally 100.
    /// </summary>
    private async Task RunUninstallationAsync(bool removeUserData)
    {
        _isUninstalling = true;
        _uninstallFinished = false;

        CloseButton.IsEnabled = false;
        // Hides any error box left over from an earlier failed attempt.
        UninstallErrorBox.Visibility = Visibility.Collapsed;
        UpdateStepVisuals();

        try
        {
            await UpdateProgressUiAsync(15, "Завершение процессов VECTOR...", "Закрытие работающего приложения для освобождения файлов...");
            // Task.Run keeps the blocking waits and sleeps off the UI thread; each await resumes
            // on the UI thread, so the control updates that follow are on the right thread.
            await Task.Run(StopRunningAppProcesses);

            await UpdateProgressUiAsync(40, "Удаление ярлыков Windows...", "Очистка рабочего стола и меню Пуск...");
            await Task.Run(RemoveShortcuts);

            await UpdateProgressUiAsync(62, "Очистка записей реестра Windows...", "Удаление параметров автозапуска и «Приложения и возможности»...");
            await Task.Run(RemoveRegistryEntries);

            await UpdateProgressUiAsync(82, "Удаление файлов VECTOR...", _installDir);
            // Silently skipped when the directory fails IsSafeInstallDirToDelete; otherwise a
            // leftover locked folder throws into the catch below.
            await Task.Run(() => RemoveInstallDirectorySafe(_installDir));

            if (removeUserData)
            {
                await UpdateProgressUiAsync(94, "Удаление локальных настроек и кэша сессий...", InstallerConstants.GetRoamingAppDataPath());
                await Task.Run(() =>
                {
                    // The current roaming folder gets 6 attempts 250 ms apart, and the legacy one
                    // gets 4 attempts 200 ms apart.
                    DeleteDirectoryWithRetries(InstallerConstants.GetRoamingAppDataPath(), 6, 250);
                    DeleteDirectoryWithRetries(InstallerConstants.GetLegacyRoamingAppDataPath(), 4, 200);
                });
            }

            await UpdateProgressUiAsync(100, "Удаление завершено!", "Все компоненты VECTOR успешно удалены.");

            // Flags are reset before UpdateStepVisuals so step 3 renders with an enabled close
            // button.
            _isUninstalling = false;
            _uninstallFinished = true;
            CloseButton.IsEnabled = true;

            DoneDetailText.Text = removeUserData
                ? "Файлы приложения, ярлыки, записи реестра и локальные настройки полностью удалены."
                : "Файлы приложения, ярлыки и записи реестра Windows полностью очищены.";

            _currentStep = 3;
            UpdateStepVisuals();
        }
        catch (Exception ex)
        {
            // On failure the wizard stays on step 2, shows ex.Message in the error box and lets
            // the user close the window.
            _isUninstalling = false;
            _uninstallFinished = true;
            CloseButton.IsEnabled = true;

            UninstallHeaderText.Text = "Ошибка удаления";
            UninstallSubText.Text = "Некоторые файлы не удалось удалить. Закройте VECTOR и повторите попытку.";
            UninstallErrorText.Text = ex.Message;
            UninstallErrorBox.Visibility = Visibility.Visible;
            UpdateStepVisuals();
        }
    }

    private static void StopRunningAppProcesses()
    {
        // Both the current and legacy process names are searched.
        string[] processNames = { InstallerConstants.AppName, InstallerConstants.LegacyAppName };
        try
        {
            int currentPid = Environment.ProcessId;
            bool anyProcessFound = false;

            foreach (string processName in processNames)
            {
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    try
                    {
                        // Skips this process, in case it matches one of the names, and processes
                        // that have already exited.
                        if (process.Id == currentPid || process.HasExited)
                        {
                            continue;
                        }

                        anyProcessFound = true;

                        // Asks the main window to close first and waits 1.5 s. Only then is the
                        // whole process tree killed, with up to 4 more seconds to exit.
                        process.CloseMainWindow();
                        if (!process.WaitForExit(1500))
                        {
                            process.Kill(true);
                            process.WaitForExit(4000);
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Errors on one process, such as access denied or exiting mid-check, are
                        // swallowed so the loop continues. The handle is released either way.
                        process.Dispose();
                    }
                }
            }

            if (anyProcessFound)
            {
                // The 400 ms pause happens only when some process was stopped, before the later
                // stages touch its files.
                Thread.Sleep(400);
            }
        }
        catch
        {
        }
    }

    private static void RemoveShortcuts()
    {
        var desktopPaths = new[]
        {
            InstallerConstants.GetDesktopShortcutPath(),
            InstallerConstants.GetLegacyDesktopShortcutPath()
        };

        foreach (var shortcutPath in desktopPaths)
        {
            // Each shortcut is tried on its own; a failure on one does not stop the others or the
            // uninstall.
            try { if (File.Exists(shortcutPath)) File.Delete(shortcutPath); } catch { }
        }

        var startMenuPaths = new[]
        {
            InstallerConstants.GetStartMenuFolderPath(),
            InstallerConstants.GetLegacyStartMenuFolderPath()
        };

        foreach (var startMenuFolder in startMenuPaths)
        {
            // Start-menu folders are removed recursively, with failures ignored.
            try { if (Directory.Exists(startMenuFolder)) Directory.Delete(startMenuFolder, true); } catch { }
        }
    }

    private static void RemoveRegistryEntries()
    {
        try
        {
            // Opens the current user's Run key for writing; OpenSubKey returns null when the key
            // is absent, hence the null-conditional calls.
            using var runKey = Registry.CurrentUser.OpenSubKey(
                InstallerConstants.RunRegistryPath,
                true);

            // Passing false makes DeleteValue a no-op instead of throwing when the value does not
            // exist.
            runKey?.DeleteValue(InstallerConstants.AppName, false);
            runKey?.DeleteValue(InstallerConstants.LegacyAppName, false);
        }
        catch
        {
        }

        try
        {
            // Passing false means no exception when the uninstall key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(InstallerConstants.UninstallRegistryPath, false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rejects blank paths, drive roots, exact matches of the listed special folders, missing
    /// directories and directories holding none of the known executables. Comparisons are exact and
    /// case-insensitive, so only the listed folders themselves are rejected, not their subfolders.
    /// </summary>
    private static bool IsSafeInstallDirToDelete(string candidateDir)
    {
        if (string.IsNullOrWhiteSpace(candidateDir))
        {
            return false;
        }

        // Prevent deleting system folders, drive roots, or user profiles.
        string fullPath = Path.GetFullPath(candidateDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For "C:\Apps\X\" fullPath is "C:\Apps\X" and root becomes "C:". For "C:\" both become
        // "C:", so the root check returns false.
        string? root = Path.GetPathRoot(fullPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (string.IsNullOrWhiteSpace(fullPath) || string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var bannedSystemFolders = new[]
        {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData
        };

        foreach (var spec in bannedSystemFolders)
        {
            // GetFolderPath returns an empty string for folders unavailable on this system, and
            // the blank check skips those.
            string folderPath = Environment.GetFolderPath(spec).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.IsNullOrWhiteSpace(folderPath) && string.Equals(fullPath, folderPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        if (!Directory.Exists(fullPath))
        {
            return false;
        }

        // It must contain at least one of our installation executables
        string vectorExe = Path.Combine(fullPath, InstallerConstants.MainExeName);
        string legacyGovExe = Path.Combine(fullPath, InstallerConstants.LegacyMainExeName);
        string uninstallerExe = Path.Combine(fullPath, InstallerConstants.UninstallerExeName);

        // One match among the three executables is enough.
        return File.Exists(vectorExe) || File.Exists(legacyGovExe) || File.Exists(uninstallerExe);
    }

    private static void RemoveInstallDirectorySafe(string installDir)
    {
        if (!IsSafeInstallDirToDelete(installDir))
        {
            // Skip silently so the remaining steps are not blocked.
            return;
        }

        // Up to 8 attempts, 300 ms apart.
        DeleteDirectoryWithRetries(installDir, 8, 300);
    }

    /// <summary>
    /// Does nothing for blank or missing paths. Between failed attempts it sleeps delayMs, so (8,
    /// 300) waits at most 7 × 300 = 2.1 s plus the delete calls.
    /// </summary>
    private static void DeleteDirectoryWithRetries(string directoryPath, int maxAttempts, int delayMs)
    {
        if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
        {
            return;
        }

        Exception? lastError = null;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                Directory.Delete(directoryPath, true);
                return;
            }
            catch (DirectoryNotFoundException)
            {
                // The folder vanishing between attempts counts as success.
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                // No sleep after the final attempt.
                if (attempt < maxAttempts) Thread.Sleep(delayMs);
            }
        }

        // Rethrows only if the folder still exists, so the exception reaches the catch in
        // RunUninstallationAsync through the awaited Task.
        if (Directory.Exists(directoryPath) && lastError != null)
        {
            throw lastError;
        }
    }
}
