using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Clipture.Core.Clipboard;

namespace Clipture.Platform.Windows.Clipboard;

/// <summary>
/// Writes to the system clipboard. Replayed history entries carry the monitor's replay marker so
/// they are not recorded again.
/// </summary>
public sealed class ClipboardBridge
{
    public void WriteImage(BitmapSource image) => System.Windows.Clipboard.SetImage(image);

    public void WriteText(string text) => System.Windows.Clipboard.SetText(text, TextDataFormat.UnicodeText);

    public void WriteFiles(IReadOnlyList<string> paths) => System.Windows.Clipboard.SetFileDropList(FileList(paths));

    public void Replay(ClipboardHistoryItem item)
    {
        var data = new DataObject();
        data.SetData(ClipboardMonitor.ReplayFormat, string.Empty);
        switch (item.Kind)
        {
            case ClipboardItemKind.Image:
                data.SetImage(ImageCodec.Decode(File.ReadAllBytes(item.PayloadPath)));
                break;
            case ClipboardItemKind.Files:
                data.SetFileDropList(FileList(item.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
                break;
            default:
                data.SetText(item.Text, TextDataFormat.UnicodeText);
                break;
        }

        System.Windows.Clipboard.SetDataObject(data, copy: true);
    }

    private static StringCollection FileList(IEnumerable<string> paths)
    {
        var list = new StringCollection();
        foreach (var path in paths)
        {
            list.Add(path);
        }

        return list;
    }
}
