using System.IO;
using System.Text.Json;
using Clipture.Core.Settings;

namespace Clipture.Platform.Windows.Storage;

public sealed class JsonSettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly AppDataPaths paths;

    public JsonSettingsStore(AppDataPaths paths)
    {
        this.paths = paths;
    }

    public AppSettings Load()
    {
        if (!File.Exists(paths.SettingsFile))
        {
            return new AppSettings();
        }

        var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(paths.SettingsFile), Options) ?? new AppSettings();
        // Settings saved under the earlier default capture hotkey move to the current default.
        return settings.CaptureHotkey == AppSettings.PreviousDefaultCaptureHotkey
            ? settings with { CaptureHotkey = AppSettings.DefaultCaptureHotkey }
            : settings;
    }

    /// <summary>
    /// Writes a temporary file beside the settings and then moves it over them, so a failed write
    /// leaves the old file whole.
    /// </summary>
    public void Save(AppSettings settings)
    {
        var temporary = paths.SettingsFile + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
            File.Move(temporary, paths.SettingsFile, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }
}
