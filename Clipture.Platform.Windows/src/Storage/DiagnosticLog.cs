using System.IO;

namespace Clipture.Platform.Windows.Storage;

public static class DiagnosticLog
{
    /// <summary>
    /// Called from catch blocks, so a log that cannot be written is left alone.
    /// </summary>
    public static void Write(AppDataPaths paths, string area, Exception exception)
    {
        try
        {
            File.AppendAllText(paths.DiagnosticLogFile, $"{DateTimeOffset.Now:O} [{area}]{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception writeFailure) when (writeFailure is IOException or UnauthorizedAccessException)
        {
        }
    }
}
