/*
 * Runs a three-step WPF setup wizard (welcome, options, progress), plus an auto-update path that
 * jumps straight to the progress step. Both paths end in RunInstallationCoreAsync. It stops
 * running copies of the app and unpacks a zip stored as a manifest resource into the target
 * folder. It then removes files left under the legacy name, writes shortcuts, sets the per-user
 * Run autostart value and a per-user uninstall entry, and can launch the installed exe. The button
 * handlers and UpdateStepVisuals share _currentStep, _isInstalling and _installFinished, and
 * UpdateStepVisuals must run after any change to them so the panels and buttons match. Extraction
 * runs on a worker thread, so progress reaches the UI through the Dispatcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace GovJarvisInstaller
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only in the constructor, when a non-blank install directory is passed; it keeps the
        /// wizard on step 3 and hides the navigation.
        /// </summary>
        private readonly bool _isUpdateMode;
        /// <summary>
        /// Holds the argument with outer whitespace and then surrounding double quotes removed, so
        /// a quoted command-line path arrives bare.
        /// </summary>
        private readonly string? _updateInstallDir;
        /// <summary>
        /// True while RunInstallationCoreAsync is working; the Close, Back and primary button
        /// handlers return early while it is set.
        /// </summary>
        private bool _isInstalling;
        /// <summary>
        /// Becomes true after success and after failure alike; on step 3 it enables the primary
        /// button, which then closes the window.
        /// </summary>
        private bool _installFinished;
        /// <summary>
        /// 1 = welcome, 2 = options, 3 = progress; UpdateStepVisuals maps this value to panel
        /// visibility and step dots.
        /// </summary>
        private int _currentStep = 1;

        /// <summary>
        /// A null or whitespace argument gives the normal wizard from step 1; anything else
        /// switches to auto-update mode.
        /// </summary>
        public MainWindow(string? updateInstallDir = null)
        {
            InitializeComponent();
            // Must follow InitializeComponent because it assigns to named XAML elements.
            LoadBrandedIconsSafe();
            // Runs in both modes, but in update mode these values are ignored, because
            // RunAutoUpdateAsync works out its own options from the current system state.
            InitializeDefaultOptions();

            if (!string.IsNullOrWhiteSpace(updateInstallDir))
            {
                _isUpdateMode = true;
                // Whitespace is trimmed before quotes, so '  "D:\Apps"  ' becomes D:\Apps. An
                // argument of just "" ends up empty here, which the Loaded handler treats as the
                // default folder.
                _updateInstallDir = updateInstallDir.Trim().Trim('"');
                _currentStep = 3;
                Title = "Обновление VECTOR v3.5.3";
                InstallHeaderText.Text = "Обновление VECTOR до v3.5.3...";
                InstallSubText.Text = "Ожидание закрытия приложения и распаковка обновления...";
                // При автообновлении также выходим на экран прогресса
                Loaded += MainWindow_LoadedForAutoUpdate;
            }

            // Called after the mode is fixed, so update mode shows its single dot and disabled
            // button from the first frame.
            UpdateStepVisuals();
        }

        /// <summary>
        /// Started from Loaded rather than the constructor so the window exists before progress is
        /// written to it; RunInstallationCoreAsync catches its own errors, so this async void
        /// handler has nothing to propagate.
        /// </summary>
        private async void MainWindow_LoadedForAutoUpdate(object sender, RoutedEventArgs e)
        {
            // Небольшая задержка, чтобы экран успел отрисоваться
            await Task.Delay(200);
            // The default-folder branch covers an argument that trimmed down to an empty string,
            // such as one made only of quotes.
            var installDir = string.IsNullOrWhiteSpace(_updateInstallDir)
                ? InstallerConstants.GetDefaultInstallDir()
                : _updateInstallDir;

            await RunAutoUpdateAsync(installDir);
        }

        /// <summary>
        /// Loads the packed PNG once and shares one bitmap between both logo brushes; any failure
        /// instead gives both logo borders a solid dark background.
        /// </summary>
        private void LoadBrandedIconsSafe()
        {
            try
            {
                var iconUri = new Uri("pack://application:,,,/Assets/icon.png", UriKind.Absolute);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = iconUri;
                // OnLoad reads the whole image during EndInit rather than lazily, so a load error
                // is raised inside this try.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // Frozen so the one read-only instance can back both brushes.
                bmp.Freeze();
                HeaderLogoBrush.ImageSource = bmp;
                WelcomeLogoBrush.ImageSource = bmp;
            }
            catch
            {
                // Если иконка не загрузилась — показываем фоллбэк-кружок
                HeaderLogoBorder.Background = new SolidColorBrush(Color.FromRgb(28, 28, 33));
                WelcomeLogoBorder.Background = new SolidColorBrush(Color.FromRgb(22, 22, 26));
            }
        }

        private void InitializeDefaultOptions()
        {
            InstallPathTextBox.Text = InstallerConstants.GetDefaultInstallDir();
            // The checkbox mirrors the existing Run value, so reinstalling keeps the user's
            // current autostart choice by default.
            AutostartCheckBox.IsChecked = IsAutostartCurrentlyEnabled();
        }

        /// <summary>
        /// Returns true if the per-user Run key holds a non-blank string under either the current
        /// or the legacy name; a missing key, a non-string value or any registry error counts as
        /// false.
        /// </summary>
        private static bool IsAutostartCurrentlyEnabled()
        {
            try
            {
                // Opened read-only; a missing key gives null, which the ?. chains below turn into
                // false.
                using var key = Registry.CurrentUser.OpenSubKey(InstallerConstants.RunRegistryPath, false);
                var val = key?.GetValue(InstallerConstants.AppName) as string;
                if (!string.IsNullOrWhiteSpace(val)) return true;
                // Проверяем legacy-ключ из предыдущей версии
                var legacy = key?.GetValue(InstallerConstants.LegacyAppName) as string;
                return !string.IsNullOrWhiteSpace(legacy);
            }
            catch
            {
                return false;
            }
        }

        private void RootBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence both the check and the catch.
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { /* окно может не разрешать ручное перемещение в редких случаях */ }
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isInstalling) return; // во время установки закрытие окна недопустимо
            Close();
        }

        private void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Выберите папку установки VECTOR",
                Multiselect = false
            };
            var current = InstallPathTextBox.Text.Trim();
            // Only an existing folder is used as the start location; a typed path that doesn't
            // exist yet leaves the dialog's own default.
            if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
            {
                dialog.InitialDirectory = current;
            }

            if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
            {
                var selected = dialog.FolderName.Trim();
                // Если пользователь выбрал корень (например, C:\), безопасно добавляем VECTOR внутрь
                if (!string.Equals(Path.GetFileName(selected.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), InstallerConstants.AppName, StringComparison.OrdinalIgnoreCase))
                {
                    selected = Path.Combine(selected, InstallerConstants.AppName);
                }
                InstallPathTextBox.Text = selected;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Back only moves from options to welcome; it does nothing during installation or in
            // update mode.
            if (_isInstalling || _isUpdateMode) return;
            if (_currentStep == 2)
            {
                _currentStep = 1;
                UpdateStepVisuals();
            }
        }

        /// <summary>
        /// One button drives the whole wizard: it advances from 1 to 2, starts the install on 2,
        /// and on 3 closes once finished; clicks during installation are ignored.
        /// </summary>
        private async void PrimaryActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isInstalling) return;

            if (_currentStep == 1)
            {
                _currentStep = 2;
                UpdateStepVisuals();
                return;
            }

            if (_currentStep == 2)
            {
                var installDir = InstallPathTextBox.Text.Trim();
                // Only blank input is rejected here; malformed or inaccessible paths fail later in
                // GetFullPath or CreateDirectory and show up in the error box.
                if (string.IsNullOrWhiteSpace(installDir))
                {
                    MessageBox.Show(this, "Укажите корректную папку для установки VECTOR.", "VECTOR Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The step switches before awaiting, so the progress panel is already visible when
                // the first progress update arrives.
                _currentStep = 3;
                UpdateStepVisuals();
                // IsChecked is a nullable bool, so comparing with true treats an indeterminate box
                // as unchecked.
                await RunInstallationAsync(installDir, StartMenuCheckBox.IsChecked == true, AutostartCheckBox.IsChecked == true, LaunchAfterCheckBox.IsChecked == true);
                return;
            }

            // Because _installFinished is also set after a failure, this branch is what closes the
            // window from the error screen.
            if (_currentStep == 3 && _installFinished)
            {
                Close();
            }
        }

        private void UpdateStepVisuals()
        {
            StepWelcomePanel.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            StepOptionsPanel.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            StepInstallPanel.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

            // FindResource throws if the resource key is not found.
            var orange = (Brush)FindResource("AccentOrangeBrush");
            var inactive = new SolidColorBrush(Color.FromRgb(46, 46, 54));

            if (_isUpdateMode)
            {
                // В режиме автообновления показываем только один круг
                StepDot1.Visibility = Visibility.Collapsed;
                StepDot2.Visibility = Visibility.Collapsed;
                StepDot3.Visibility = Visibility.Visible;
                StepDot3.Background = orange;
                StepDot3.Width = 24;
                // In update mode, the dot is always the wide orange one and only the label and
                // button change with _installFinished.
                StepLabelText.Text = _installFinished ? "Обновление завершено" : "Автообновление";

                BackButton.Visibility = Visibility.Collapsed;
                PrimaryActionButton.Visibility = Visibility.Visible;
                PrimaryActionButton.IsEnabled = _installFinished;
                PrimaryActionButton.Content = _installFinished ? "Закрыть" : "Обновление...";
            }
            else
            {
                StepDot1.Visibility = Visibility.Visible;
                StepDot2.Visibility = Visibility.Visible;
                StepDot3.Visibility = Visibility.Visible;
                // The active step's dot turns orange and widens from 10 to 24; on step 2 the
                // widths are 10, 24, 10.
                StepDot1.Background = _currentStep == 1 ? orange : inactive;
                StepDot1.Width = _currentStep == 1 ? 24 : 10;
                StepDot2.Background = _currentStep == 2 ? orange : inactive;
                StepDot2.Width = _currentStep == 2 ? 24 : 10;
                StepDot3.Background = _currentStep == 3 ? orange : inactive;
                StepDot3.Width = _currentStep == 3 ? 24 : 10;

                StepLabelText.Text = $"Шаг {_currentStep} из 3";

                if (_currentStep == 1)
                {
                    BackButton.Visibility = Visibility.Collapsed;
                    PrimaryActionButton.Visibility = Visibility.Visible;
                    PrimaryActionButton.IsEnabled = true;
                    PrimaryActionButton.Content = "Далее";
                }
                else if (_currentStep == 2)
                {
                    BackButton.Visibility = Visibility.Visible;
                    BackButton.IsEnabled = true;
                    PrimaryActionButton.Visibility = Visibility.Visible;
                    PrimaryActionButton.IsEnabled = true;
                    PrimaryActionButton.Content = "Установить";
                }
                else
                {
                    BackButton.Visibility = Visibility.Collapsed;
                    // The primary button stays disabled during installation; its Visibility was
                    // already set on step 2.
                    PrimaryActionButton.IsEnabled = _installFinished;
                    PrimaryActionButton.Content = _installFinished ? "Готово" : "Установка...";
                }
            }
        }

        /// <summary>
        /// Clamps to 0..100 and rounds for the label: 87.6 gives "88%", -3 gives "0%", and 12.5
        /// gives "12%" because Math.Round rounds halves to even. A null subText leaves the subtitle
        /// unchanged. The returned Task completes once the UI has been updated, so worker-thread
        /// callers can await it.
        /// </summary>
        private Task UpdateProgressUiAsync(double percent, string stage, string? subText = null)
        {
            return Dispatcher.InvokeAsync(() =>
            {
                var clamped = Math.Max(0, Math.Min(100, percent));
                InstallProgressBar.Value = clamped;
                ProgressPercentText.Text = $"{(int)Math.Round(clamped)}%";
                ProgressStageText.Text = stage;
                if (subText != null)
                {
                    InstallSubText.Text = subText;
                }
            }).Task;
        }

        private async Task RunAutoUpdateAsync(string installDir)
        {
            // При автообновлении встроенные параметры (ярлыки, автозапуск) пересчитываем
            // из текущего состояния, чтобы не создавать дублирующие элементы
            var startMenuShortcutExists = File.Exists(InstallerConstants.GetStartMenuShortcutPath())
                || Directory.Exists(InstallerConstants.GetStartMenuFolderPath())
                || File.Exists(InstallerConstants.GetLegacyStartMenuShortcutPath())
                || Directory.Exists(InstallerConstants.GetLegacyStartMenuFolderPath());

            var autostartEnabled = IsAutostartCurrentlyEnabled();

            // launchAfterInstall is always true here, so a successful update ends with the
            // application shutting down.
            await RunInstallationCoreAsync(
                installDir: installDir,
                createStartMenuShortcut: startMenuShortcutExists,
                enableAutostart: autostartEnabled,
                launchAfterInstall: true,
                isAutoUpdate: true);
        }

        /// <summary>
        /// Wizard path with isAutoUpdate false, so an unchecked Start menu option deletes an
        /// existing shortcut.
        /// </summary>
        private Task RunInstallationAsync(string installDir, bool createStartMenuShortcut, bool enableAutostart, bool launchAfterInstall)
        {
            return RunInstallationCoreAsync(installDir, createStartMenuShortcut, enableAutostart, launchAfterInstall, false);
        }

        private async Task RunInstallationCoreAsync(string installDir, bool createStartMenuShortcut, bool enableAutostart, bool launchAfterInstall, bool isAutoUpdate)
        {
            // State is flipped before the first await, so a second click on the primary button
            // returns at once.
            _isInstalling = true;
            _installFinished = false;
            CloseButton.IsEnabled = false;
            InstallErrorBox.Visibility = Visibility.Collapsed;
            InstallHeaderText.Text = isAutoUpdate ? "Обновление VECTOR до v3.5.3..." : "Установка VECTOR v3.5.3...";
            UpdateStepVisuals();

            try
            {
                // Resolves a relative path against the current directory; invalid path syntax
                // throws here and lands in the catch below.
                var normalizedDir = Path.GetFullPath(installDir);
                var mainExePath = Path.Combine(normalizedDir, InstallerConstants.MainExeName);
                var uninstallerExePath = Path.Combine(normalizedDir, InstallerConstants.UninstallerExeName);

                // Остановить запущенные процессы VECTOR/GovJarvis ДО распаковки:
                // при автообновлении это обязательное условие (иначе ExtractToFile
                // упадёт с System.IO.IOException: файл занят другим процессом).
                await UpdateProgressUiAsync(5, "Ожидание завершения процессов VECTOR...", isAutoUpdate
                    ? "Закрытие текущей версии перед распаковкой обновления..."
                    : "Освобождение файлов приложения...");
                // Stopping processes blocks with sleeps for up to several seconds, so it runs on a
                // pool thread to keep the window responsive.
                await Task.Run(() => StopRunningAppProcesses());
                await UpdateProgressUiAsync(10, "Подготовка каталога установки...", normalizedDir);
                Directory.CreateDirectory(normalizedDir);

                // Extraction runs on a worker thread; the awaited progress calls inside hop to the
                // UI thread through the Dispatcher.
                await Task.Run(async () =>
                {
                    // A missing resource aborts the install, and this message is shown in the
                    // error box.
                    using var payloadStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(InstallerConstants.PayloadResourceName)
                        ?? throw new InvalidOperationException("В установочном файле отсутствует встроенный архив payload.zip. Пересоберите установщик через CI.");

                    using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read, leaveOpen: false);
                    // Clamped to at least 1 so the progress ratio never divides by zero for an
                    // empty archive.
                    int totalEntries = Math.Max(1, archive.Entries.Count);
                    int processed = 0;

                    // The trailing separator stops C:\App from matching a sibling such as
                    // C:\AppData in the prefix check below.
                    var dirPrefix = Path.GetFullPath(normalizedDir).EndsWith(Path.DirectorySeparatorChar)
                        ? Path.GetFullPath(normalizedDir)
                        : Path.GetFullPath(normalizedDir) + Path.DirectorySeparatorChar;

                    foreach (var entry in archive.Entries)
                    {
                        processed++;
                        var destPath = Path.GetFullPath(Path.Combine(normalizedDir, entry.FullName));
                        // An entry whose resolved path leaves the install folder (for example
                        // through "..") aborts the whole install; files already extracted stay in
                        // place.
                        if (!destPath.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("Небезопасный путь внутри архива: " + entry.FullName);
                        }

                        // Zip entries for folders end in a slash and so have an empty Name.
                        if (string.IsNullOrEmpty(entry.Name)) // директория
                        {
                            Directory.CreateDirectory(destPath);
                        }
                        else
                        {
                            var parentDir = Path.GetDirectoryName(destPath);
                            if (!string.IsNullOrWhiteSpace(parentDir))
                                Directory.CreateDirectory(parentDir);

                            ExtractEntryWithRetry(entry, destPath);
                        }

                        // Progress is reported every 8 entries and on the last one, spanning 12%
                        // to 88%. With 20 entries, updates come at 8, 16 and 20; at 16 the ratio
                        // is 0.8, giving 12 + 60.8 = 72.8, shown as "73%".
                        if (processed % 8 == 0 || processed == totalEntries)
                        {
                            var ratio = (double)processed / totalEntries;
                            var pct = 12 + (ratio * 76.0);
                            await UpdateProgressUiAsync(pct, $"Распаковка ({processed}/{totalEntries}): {entry.Name}", isAutoUpdate
                                ? "Обновление файлов VECTOR v3.5.3..."
                                : "Копирование файлов VECTOR...");
                        }
                    }
                });

                // Checks that the payload actually contained the main executable before shortcuts
                // and registry entries point at it.
                if (!File.Exists(mainExePath))
                {
                    throw new FileNotFoundException("После распаковки не найден исполняемый файл VECTOR.exe.", mainExePath);
                }

                // Удалить legacy-файлы из предыдущих версий (uninstall.cmd, GOV Jarvis.exe)
                RemoveLegacyUninstallScript(normalizedDir);
                // Legacy files are removed only after the new exe is confirmed; a failure to
                // delete them is ignored.
                RemoveLegacyMainExecutable(normalizedDir);

                await UpdateProgressUiAsync(91, "Обновление ярлыков Windows...", "Настройка рабочего стола и меню Пуск...");

                var desktopShortcutPath = InstallerConstants.GetDesktopShortcutPath();
                var startMenuFolderPath = InstallerConstants.GetStartMenuFolderPath();
                var startMenuShortcutPath = InstallerConstants.GetStartMenuShortcutPath();

                // Удаляем устаревший ярлык от имени "GOV Jarvis" (рабочий стол)
                RemoveLegacyShortcuts();

                // The desktop shortcut is written on every install and update, whatever the
                // options say.
                ShortcutHelper.CreateShortcut(
                    shortcutPath: desktopShortcutPath,
                    targetExePath: mainExePath,
                    workingDirectory: normalizedDir,
                    description: InstallerConstants.ShortcutDescription);

                if (createStartMenuShortcut)
                {
                    // Ensures the Start menu folder exists before the shortcut is written into it.
                    Directory.CreateDirectory(startMenuFolderPath);
                    ShortcutHelper.CreateShortcut(
                        shortcutPath: startMenuShortcutPath,
                        targetExePath: mainExePath,
                        workingDirectory: normalizedDir,
                        description: InstallerConstants.ShortcutDescription);
                }
                else
                {
                    // При чистой установке снимаем ручной ярлык, при автообновлении сохраняем существующий
                    if (!isAutoUpdate && File.Exists(startMenuShortcutPath))
                    {
                        // A failure to delete the shortcut is ignored so it can't block the rest
                        // of the install.
                        try { File.Delete(startMenuShortcutPath); } catch { }
                    }
                }

                await UpdateProgressUiAsync(95, "Настройка автозапуска Windows...", "Обновление параметров реестра HKCU...");
                // Runs on both paths; with enableAutostart false, any existing Run value is
                // removed.
                ConfigureWindowsAutostart(mainExePath, enableAutostart);

                await UpdateProgressUiAsync(98, "Регистрация версии в Windows...", "Обновление сведений в «Приложения и возможности»...");
                // Registry failures inside are swallowed, so the install still reports success if
                // this step fails.
                RegisterUninstallEntry(normalizedDir, mainExePath, uninstallerExePath);

                await UpdateProgressUiAsync(100, isAutoUpdate ? "VECTOR обновлён до v3.5.3!" : "Установка VECTOR v3.5.3 завершена!", isAutoUpdate
                    ? "Запуск обновлённой версии приложения..."
                    : "Все компоненты успешно установлены.");

                // Flags are cleared before launching or closing, so the Close path isn't blocked
                // by _isInstalling.
                _isInstalling = false;
                _installFinished = true;
                CloseButton.IsEnabled = true;

                if (launchAfterInstall)
                {
                    try
                    {
                        // Shell execute starts the installed exe as a separate process; a failure
                        // to launch is ignored and the window still closes.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = mainExePath,
                            WorkingDirectory = normalizedDir,
                            UseShellExecute = true
                        });
                    }
                    catch { }

                    if (isAutoUpdate)
                    {
                        // An update ends the whole installer process, while the wizard only closes
                        // its window.
                        Application.Current.Shutdown(0);
                    }
                    else
                    {
                        Close();
                    }
                }
                else
                {
                    InstallHeaderText.Text = "Установка успешно завершена";
                    InstallSubText.Text = "VECTOR v3.5.3 установлен в папку:\n" + normalizedDir;
                    // Refreshes the buttons so the primary button becomes an enabled "Done" that
                    // closes the window.
                    UpdateStepVisuals();
                }
            }
            catch (Exception ex)
            {
                // Leaves the progress bar where it stopped and shows the exception message in the
                // error box; the primary button becomes "Close" in both modes.
                _isInstalling = false;
                _installFinished = true;
                CloseButton.IsEnabled = true;
                InstallHeaderText.Text = isAutoUpdate ? "Ошибка обновления" : "Ошибка установки";
                InstallSubText.Text = isAutoUpdate
                    ? "Не удалось автоматически применить обновление. Закройте VECTOR вручную и повторите попытку."
                    : "Не удалось завершить установку. Проверьте права доступа к выбранной папке.";
                InstallErrorText.Text = ex.Message;
                InstallErrorBox.Visibility = Visibility.Visible;

                BackButton.Visibility = isAutoUpdate ? Visibility.Collapsed : Visibility.Visible;
                BackButton.IsEnabled = !isAutoUpdate;
                PrimaryActionButton.Visibility = Visibility.Visible;
                PrimaryActionButton.IsEnabled = true;
                PrimaryActionButton.Content = "Закрыть";
            }
        }

        /// <summary>
        /// Makes up to 10 attempts, 250 ms apart, so a locked file gets about 2.25 s (nine waits)
        /// to free up. Only IO and access errors are retried; any other exception propagates at
        /// once. After the last failure, an IOException naming the file wraps the last error.
        /// </summary>
        private static void ExtractEntryWithRetry(ZipArchiveEntry entry, string fullDestPath)
        {
            Exception? lastError = null;
            for (int attempt = 1; attempt <= 10; attempt++)
            {
                try
                {
                    using var inStream = entry.Open();
                    // FileMode.Create truncates an existing file, and FileShare.None makes the
                    // write fail rather than share the file with a process still holding it.
                    using var outStream = new FileStream(fullDestPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920);
                    inStream.CopyTo(outStream);
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    lastError = ex;
                    if (attempt == 10)
                    {
                        break;
                    }

                    Thread.Sleep(250);
                }
            }

            throw new IOException(
                "Не удалось перезаписать файл '" + Path.GetFileName(fullDestPath) + "'. " +
                "Возможно, процесс VECTOR ещё удерживает его.",
                lastError);
        }

        private static void StopRunningAppProcesses(int gracefulWaitMs = 5000)
        {
            // Цель: гарантированно освободить файлы в каталоге установки перед распаковкой.
            // Шаги: (1) корректно закрываем окна (CloseMainWindow → WM_CLOSE),
            // (2) ждём gracefulWaitMs, (3) убиваем оставшиеся процессы (Kill(true) = дерево).
            var processNames = new[] { InstallerConstants.AppName, InstallerConstants.LegacyAppName };
            try
            {
                // The installer's own process is skipped in case it matches one of the names.
                int selfPid = Environment.ProcessId;
                var sw = Stopwatch.StartNew();
                // CloseMainWindow is sent only on the first pass; later passes just count
                // survivors.
                bool requestedClose = false;

                while (true)
                {
                    int remaining = 0;
                    foreach (var name in processNames)
                    {
                        var processes = Process.GetProcessesByName(name);
                        foreach (var p in processes)
                        {
                            try
                            {
                                if (p.Id == selfPid || p.HasExited)
                                    continue;
                                remaining++;
                                if (!requestedClose)
                                {
                                    try { p.CloseMainWindow(); } catch { }
                                }
                            }
                            catch { }
                            finally
                            {
                                // Each Process object from GetProcessesByName holds a handle, so
                                // it is disposed whether or not it matched.
                                p.Dispose();
                            }
                        }
                    }

                    requestedClose = true;

                    // When none remain, a short pause gives exited processes time to release file
                    // handles before extraction.
                    if (remaining == 0)
                    {
                        if (sw.ElapsedMilliseconds > 0)
                            Thread.Sleep(250);
                        return;
                    }

                    // Polls every 150 ms until gracefulWaitMs (5000 by default) has elapsed, then
                    // falls through to the forced stop.
                    if (sw.ElapsedMilliseconds >= gracefulWaitMs)
                        break;

                    Thread.Sleep(150);
                }

                // Обязательное завершение зависших процессов с убийством дерева
                bool anyKilled = false;
                foreach (var name in processNames)
                {
                    var processes = Process.GetProcessesByName(name);
                    foreach (var p in processes)
                    {
                        try
                        {
                            if (p.Id == selfPid || p.HasExited)
                                continue;
                            // Kills the whole tree, then waits up to 3 s per process for it to
                            // exit.
                            p.Kill(entireProcessTree: true);
                            p.WaitForExit(3000);
                            anyKilled = true;
                        }
                        catch { }
                        finally
                        {
                            p.Dispose();
                        }
                    }
                }

                // One extra pause after any kill, again for file handles to be released.
                if (anyKilled)
                    Thread.Sleep(450);
            }
            catch
            {
                // Может вызваться первый запуск без запущенных процессов — тихо ок
            }
        }

        private static void RemoveLegacyUninstallScript(string installDir)
        {
            try
            {
                // Looks only in the install folder itself; a missing file is a no-op and deletion
                // errors are ignored.
                var legacy = Path.Combine(installDir, InstallerConstants.LegacyUninstallCmdName);
                if (File.Exists(legacy))
                    File.Delete(legacy);
            }
            catch { }
        }

        private static void RemoveLegacyMainExecutable(string installDir)
        {
            try
            {
                // Same pattern as the script removal: check, delete, ignore failures.
                var legacy = Path.Combine(installDir, InstallerConstants.LegacyMainExeName);
                if (File.Exists(legacy))
                    File.Delete(legacy);
            }
            catch { }
        }

        private static void RemoveLegacyShortcuts()
        {
            // Старый ярлык от имени "GOV Jarvis" на рабочем столе
            try
            {
                var legacyDesktop = InstallerConstants.GetLegacyDesktopShortcutPath();
                if (File.Exists(legacyDesktop))
                    File.Delete(legacyDesktop);
            }
            catch { }

            // Старая папка «GOV Jarvis» в меню Пуск
            try
            {
                var legacyStartMenuFolder = InstallerConstants.GetLegacyStartMenuFolderPath();
                // Recursive, so the legacy Start menu folder and everything in it are removed.
                if (Directory.Exists(legacyStartMenuFolder))
                    Directory.Delete(legacyStartMenuFolder, recursive: true);
            }
            catch { }
        }

        private static void ConfigureWindowsAutostart(string exePath, bool enable)
        {
            try
            {
                // Opens the per-user Run key for writing, or creates it if it is missing.
                using var key = Registry.CurrentUser.OpenSubKey(InstallerConstants.RunRegistryPath, writable: true)
                               ?? Registry.CurrentUser.CreateSubKey(InstallerConstants.RunRegistryPath);
                if (key == null)
                    return;

                // Удаляем запись по старому имени "GOV Jarvis", если осталась от прошлой версии
                key.DeleteValue(InstallerConstants.LegacyAppName, throwOnMissingValue: false);

                if (enable)
                {
                    // The path is quoted so that an install folder containing spaces starts
                    // correctly.
                    key.SetValue(InstallerConstants.AppName, $"\"{exePath}\"");
                }
                else
                {
                    // Absent values are tolerated, so turning autostart off when it was never on
                    // is a no-op.
                    key.DeleteValue(InstallerConstants.AppName, throwOnMissingValue: false);
                }
            }
            catch { }
        }

        /// <summary>
        /// CreateSubKey opens an existing key or creates it, so reinstalling or updating overwrites
        /// these values in place; any registry error is swallowed.
        /// </summary>
        private static void RegisterUninstallEntry(string installDir, string mainExePath, string uninstallerExePath)
        {
            try
            {
                using var uninstallKey = Registry.CurrentUser.CreateSubKey(InstallerConstants.UninstallRegistryPath);
                if (uninstallKey == null)
                    return;

                uninstallKey.SetValue("DisplayName", InstallerConstants.AppName);
                uninstallKey.SetValue("DisplayVersion", InstallerConstants.AppVersion);
                uninstallKey.SetValue("Publisher", "VECTOR");
                uninstallKey.SetValue("InstallLocation", installDir);
                uninstallKey.SetValue("DisplayIcon", $"\"{mainExePath}\"");
                // Both uninstall commands are identical: the quoted uninstaller path followed by
                // --uninstall.
                uninstallKey.SetValue("UninstallString", $"\"{uninstallerExePath}\" --uninstall");
                uninstallKey.SetValue("QuietUninstallString", $"\"{uninstallerExePath}\" --uninstall");
                // Stored as DWORD 1 so Windows hides the Modify and Repair actions for this entry.
                uninstallKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                uninstallKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            catch { }
        }
    }
}
