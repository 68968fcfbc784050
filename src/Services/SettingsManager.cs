/*
 * Keeps the user's settings in settings.ini beside the program, one "Name=Value" line for each
 * AppSettings property. A missing or unreadable file gives the AppSettings defaults.
 */
using System.ComponentModel;
using System.Reflection;
using EasySyncFiles.Models;

namespace EasySyncFiles.Services;

public static class SettingsManager
{
    public static string SettingsFilePath => Path.Combine(AppContext.BaseDirectory, "settings.ini");

    private static readonly PropertyInfo[] Properties = typeof(AppSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance);

    /// <summary>
    /// Unknown keys and lines without '=' are ignored; a value that does not convert to its
    /// property's type makes the whole file count as damaged.
    /// </summary>
    public static AppSettings Load()
    {
        var settings = new AppSettings();
        try
        {
            foreach (string line in File.ReadAllLines(SettingsFilePath))
            {
                int sep = line.IndexOf('=');
                if (sep <= 0) continue;
                PropertyInfo? property = Properties.FirstOrDefault(p => p.Name == line[..sep].Trim());
                property?.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(line[(sep + 1)..]));
            }
        }
        catch
        {
            return new AppSettings();
        }

        return settings;
    }

    public static void Save(AppSettings settings)
    {
        var lines = Properties.Select(p => p.Name + "=" + TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(p.GetValue(settings)));
        File.WriteAllLines(SettingsFilePath, lines);
    }
}
