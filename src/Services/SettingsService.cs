/*
 * Loads and saves the application settings as indented JSON in a per-user application data folder.
 * Load falls back to defaults, and Save overwrites the file entirely.
 */
using System.IO;
using System.Text.Json;

namespace ElviDor.Services;

public class AppSettings
{
    public string BackupRoot { get; set; } = "";
}

public static class SettingsService
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ElviDor",
        "settings.json");

    /// <summary>
    /// A missing, unreadable or corrupt file, or a JSON null, gives default settings with an empty
    /// BackupRoot instead of an exception.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var loaded = JsonSerializer.Deserialize<AppSettings>(json);
                if (loaded != null) return loaded;
            }
        }
        catch
        {
            // settings corrompu -> on repart de zéro
        }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsPath, json);
    }
}
