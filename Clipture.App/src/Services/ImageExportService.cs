using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Clipture.Platform.Windows.Clipboard;
using Microsoft.Win32;

namespace Clipture.App.Services;

/// <summary>
/// Saves, opens and copies images as PNG files.
/// </summary>
public sealed class ImageExportService
{
    private readonly ClipboardBridge clipboard;

    public ImageExportService(ClipboardBridge clipboard)
    {
        this.clipboard = clipboard;
    }

    /// <summary>Returns the saved path, or null when the dialog was cancelled.</summary>
    public string? Save(Window owner, BitmapSource image, string title)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = "PNG 图片|*.png",
            DefaultExt = ".png",
            FileName = FileName(),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };
        if (dialog.ShowDialog(owner) != true)
        {
            return null;
        }

        File.WriteAllBytes(dialog.FileName, ImageCodec.EncodePng(image));
        return dialog.FileName;
    }

    public void OpenInDefaultApplication(BitmapSource image) =>
        Process.Start(new ProcessStartInfo(WriteTemporaryPng(image)) { UseShellExecute = true });

    public void CopyAsFile(BitmapSource image) => clipboard.WriteFiles([WriteTemporaryPng(image)]);

    private static string WriteTemporaryPng(BitmapSource image)
    {
        var path = Path.Combine(Path.GetTempPath(), FileName());
        File.WriteAllBytes(path, ImageCodec.EncodePng(image));
        return path;
    }

    private static string FileName() => $"Clipture {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png";
}
