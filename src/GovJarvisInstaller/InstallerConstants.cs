/*
 * Holds the names, registry paths and per-user folder locations shared by the installer, updater
 * and uninstaller. Most items come in pairs: a current name and a legacy one, so files, shortcuts
 * and data from older installs can still be located. Every path helper resolves a folder of the
 * current user (local app data, desktop, Start menu programs or roaming app data) at call time.
 */
using System;
using System.IO;

namespace GovJarvisInstaller;

internal static class InstallerConstants
{
    public const string AppName = "VECTOR";
    public const string LegacyAppName = "GOV Jarvis";
    public const string AppVersion = "3.5.3";

    public const string MainExeName = "VECTOR.exe";
    /// <summary>
    /// A constant interpolated string, built at compile time from the legacy app name plus `.exe`.
    /// </summary>
    public const string LegacyMainExeName = $"{LegacyAppName}.exe";
    public const string UninstallerExeName = "Uninstall.exe";
    public const string LegacyUninstallCmdName = "uninstall.cmd";

    /// <summary>
    /// The user-data folder name is independent of AppName, so renaming the app does not move
    /// existing user data.
    /// </summary>
    public const string UserDataFolderName = "gov-jarvis";

    public const string ShortcutDescription = "VECTOR — Экосистема инструментов для игроков и администрации GTA 5 RP";
    public const string RunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The key name keeps the legacy form. ResolveUpdateInstallDir reads `InstallLocation` from
    /// this key under HKCU.
    /// </summary>
    public const string UninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GOVJarvis";

    public const string PayloadResourceName = "payload.zip";
    /// <summary>
    /// These prefixes name the temp copies and also build the cleanup search patterns in App.
    /// Changing one without the other leaves stale files behind.
    /// </summary>
    public const string TempUninstallerPrefix = "GovJarvis-Uninstaller-";
    public const string TempUpdatePrefix = "VECTOR-Update-";
    public const string LegacyTempUpdatePrefix = "GOV-Jarvis-Update-";

    public static string GetDefaultInstallDir()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Resolves to LocalApplicationData\Programs\AppName, a per-user location. It is used as
        // the fallback wherever no other install folder is known.
        return Path.Combine(localAppData, "Programs", AppName);
    }

    public static string GetDesktopShortcutPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"{AppName}.lnk");
    }

    public static string GetLegacyDesktopShortcutPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"{LegacyAppName}.lnk");
    }

    public static string GetStartMenuFolderPath()
    {
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        return Path.Combine(programs, AppName);
    }

    public static string GetLegacyStartMenuFolderPath()
    {
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        return Path.Combine(programs, LegacyAppName);
    }

    public static string GetStartMenuShortcutPath()
    {
        // The shortcut sits inside the app's own Start menu folder, not at the root of Programs.
        return Path.Combine(GetStartMenuFolderPath(), $"{AppName}.lnk");
    }

    public static string GetLegacyStartMenuShortcutPath()
    {
        return Path.Combine(GetLegacyStartMenuFolderPath(), $"{LegacyAppName}.lnk");
    }

    public static string GetRoamingAppDataPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, UserDataFolderName);
    }

    public static string GetLegacyRoamingAppDataPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The legacy roaming folder is named after LegacyAppName, unlike the current one, which
        // uses UserDataFolderName.
        return Path.Combine(appData, LegacyAppName);
    }
}
