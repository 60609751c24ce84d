using Microsoft.Win32;

namespace Clipture.Platform.Windows.Storage;

/// <summary>
/// Starts the program at login through the current user's Run key.
/// </summary>
public sealed class StartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Clipture";

    public void SetEnabled(bool enabled)
    {
        // A missing Run key is reported as an error instead of being created.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true) ??
            throw new InvalidOperationException("无法打开登录启动项。");
        if (!enabled)
        {
            // Disabling when no value exists does nothing rather than throwing.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var executable = Environment.ProcessPath ??
            throw new InvalidOperationException("没有找到 Clipture 的程序路径。");
        // The quotes keep a path that contains spaces read as a single program path.
        key.SetValue(ValueName, $"\"{executable}\"");
    }
}
