using System.IO;

namespace Clipture.Platform.Windows.Storage;

/// <summary>
/// The program's data folder, %LOCALAPPDATA%\Clipture unless another root is given, and the
/// files kept in it.
/// </summary>
public sealed class AppDataPaths
{
    public AppDataPaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clipture"))
    {
    }

    public AppDataPaths(string root)
    {
        Root = root;
        Directory.CreateDirectory(HistoryPayloadDirectory);
    }

    public string Root { get; }
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string HistoryDatabase => Path.Combine(Root, "clipboard-history.db");
    public string HistoryPayloadDirectory => Path.Combine(Root, "clipboard-payloads");
    public string DiagnosticLogFile => Path.Combine(Root, "diagnostics.log");
}
