/*
 * Creates a Windows shortcut file through the late-bound WScript.Shell COM object, pointing it at
 * an executable, its working directory and the executable's first icon, then releases both COM
 * objects even if a step fails.
 */
using System;
using System.Runtime.InteropServices;

namespace GovJarvisInstaller;

internal static class ShortcutHelper
{
    public static void CreateShortcut(string shortcutPath, string targetExePath, string workingDirectory, string description)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!;
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic? shortcut = null;
        try
        {
            shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetExePath;
            shortcut.WorkingDirectory = workingDirectory;
            shortcut.Description = description;
            shortcut.IconLocation = targetExePath + ",0";
            shortcut.Save();
        }
        finally
        {
            // Still null when shell.CreateShortcut threw, so then only the shell is released.
            if (shortcut is not null)
                Marshal.FinalReleaseComObject((object)shortcut);
            Marshal.FinalReleaseComObject((object)shell);
        }
    }
}
