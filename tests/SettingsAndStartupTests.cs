/*
 * The settings that the window keeps in settings.ini, and the "Start with Windows" entry under the
 * current user's Run key.
 */
using EasySyncFiles.Models;
using EasySyncFiles.Services;
using Microsoft.Win32;
using Xunit;

namespace EasySyncFiles.Tests;

public class SettingsAndStartupTests
{
    [Fact]
    public void Settings_SurviveASaveAndLoad_AndADamagedFileGivesTheDefaults()
    {
        var saved = new AppSettings
        {
            Directory1 = "/data/a=b", Directory2 = "ftp://127.0.0.1:2121/x", Mode = SyncMode.Bidirectional,
            AlwaysOverwrite = true, OnlyOverwriteNewer = false, ExcludedFolders = "bin, obj", FtpUser = "bob",
            FtpPassword = "p=ss", AutoSyncMinutes = 25, AutoSyncEnabled = true, StartWithWindows = true, StartMinimized = true
        };
        try
        {
            SettingsManager.Save(saved);
            AppSettings loaded = SettingsManager.Load();
            foreach (var property in typeof(AppSettings).GetProperties())
                Assert.Equal(property.GetValue(saved), property.GetValue(loaded));

            File.WriteAllText(SettingsManager.SettingsFilePath, "Directory1=/x\nAutoSyncMinutes=many\n");
            AppSettings damaged = SettingsManager.Load();
            Assert.Equal((string.Empty, 10, SyncMode.Dir1ToDir2), (damaged.Directory1, damaged.AutoSyncMinutes, damaged.Mode));
        }
        finally
        {
            File.Delete(SettingsManager.SettingsFilePath);
        }
    }

    [Fact]
    public void StartWithWindows_WritesOneEntryNamedAfterTheFoldersAndRemovesIt()
    {
        try
        {
            StartupManager.SetEnabled(true, "/a", "/b");
            string name = StartupManager.SetEnabled(true, "/a", "/c");

            Assert.Equal("EasySyncFiles (/a <> /c)", name);
            Assert.True(StartupManager.IsEnabled());
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
            {
                Assert.Null(run.GetValue("EasySyncFiles (/a <> /b)"));
                Assert.Equal("\"" + System.Windows.Forms.Application.ExecutablePath + "\"", run.GetValue(name));
            }
        }
        finally
        {
            StartupManager.SetEnabled(false, "/a", "/c");
        }
        Assert.False(StartupManager.IsEnabled());
    }
}
