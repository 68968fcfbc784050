/*
 * Starts the program when the user logs on, through an entry under the current user's Run key.
 * The entry is named after the two synced folders, so copies of the program kept for different
 * folder pairs each have their own, and the program finds its own entry by the command it runs.
 */
using Microsoft.Win32;

namespace EasySyncFiles.Services;

public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string Command => "\"" + Application.ExecutablePath + "\"";

    /// <summary>
    /// "EasySyncFiles (C:\Data <> D:\Backup)", or plain "EasySyncFiles" while both folders are blank.
    /// </summary>
    public static string BuildEntryName(string dir1, string dir2)
    {
        if (string.IsNullOrWhiteSpace(dir1) && string.IsNullOrWhiteSpace(dir2))
            return "EasySyncFiles";
        return $"EasySyncFiles ({dir1.Trim()} <> {dir2.Trim()})";
    }

    /// <summary>
    /// Removes every entry that starts this program, then, when enabled, writes one under the name
    /// built from the folders, so a renamed folder never leaves an old entry behind. Returns that name.
    /// </summary>
    public static string SetEnabled(bool enabled, string dir1, string dir2)
    {
        string entryName = BuildEntryName(dir1, dir2);
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath);

        foreach (string name in key.GetValueNames())
        {
            if (string.Equals(key.GetValue(name) as string, Command, StringComparison.OrdinalIgnoreCase))
                key.DeleteValue(name, false);
        }

        if (enabled)
            key.SetValue(entryName, Command);
        return entryName;
    }

    public static bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key != null && key.GetValueNames().Any(name =>
            string.Equals(key.GetValue(name) as string, Command, StringComparison.OrdinalIgnoreCase));
    }
}
