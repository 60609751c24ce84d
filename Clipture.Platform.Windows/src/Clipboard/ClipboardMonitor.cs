using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Clipture.Core.Clipboard;
using Clipture.Platform.Windows.Interop;

namespace Clipture.Platform.Windows.Clipboard;

/// <summary>
/// Listens for clipboard updates on the message window and saves each new copy to the repository;
/// captures run one at a time on a single drain loop.
/// </summary>
public sealed class ClipboardMonitor : IDisposable
{
    private const int WmClipboardUpdate = 0x031D;
    /// <summary>
    /// Entries the app puts back on the clipboard carry this format, so they are skipped instead of
    /// being recorded twice.
    /// </summary>
    internal const string ReplayFormat = "net.brimevik.clipture.clipboard-history-replay";

    private readonly NativeMessageWindow messageWindow;
    private readonly ClipboardHistoryRepository repository;
    private readonly CancellationTokenSource shutdown = new();
    private int capturePending;
    private int captureWorkerRunning;
    private bool started;
    private bool disposed;

    public ClipboardMonitor(NativeMessageWindow messageWindow, ClipboardHistoryRepository repository)
    {
        this.messageWindow = messageWindow;
        this.repository = repository;
    }

    public event EventHandler<Exception>? CaptureFailed;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (started)
        {
            return;
        }
        if (!NativeMethods.AddClipboardFormatListener(messageWindow.Handle))
        {
            throw new InvalidOperationException("Windows 没有接受剪贴板监听请求。");
        }
        messageWindow.MessageReceived += OnMessageReceived;
        started = true;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        if (started)
        {
            messageWindow.MessageReceived -= OnMessageReceived;
            NativeMethods.RemoveClipboardFormatListener(messageWindow.Handle);
            started = false;
        }
        shutdown.Cancel();
        shutdown.Dispose();
    }

    private void OnMessageReceived(object? sender, NativeWindowMessageEventArgs args)
    {
        if (args.Message != WmClipboardUpdate)
        {
            return;
        }
        args.Handled = true;
        QueueCapture();
    }

    private void QueueCapture()
    {
        // Set the pending flag before claiming the worker, so an update arriving while a drain is
        // running is picked up by its next loop turn.
        Interlocked.Exchange(ref capturePending, 1);
        if (Interlocked.CompareExchange(ref captureWorkerRunning, 1, 0) == 0)
        {
            _ = DrainCaptureQueueAsync();
        }
    }

    private async Task DrainCaptureQueueAsync()
    {
        try
        {
            // Clearing the flag before each capture lets several quick updates fold into one read
            // of the latest clipboard content.
            while (!disposed && Interlocked.Exchange(ref capturePending, 0) == 1)
            {
                try
                {
                    await CaptureLatestAsync(shutdown.Token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves the loop silently; every other failure is reported and
                    // the loop moves on to the next pending update.
                    throw;
                }
                catch (Exception exception)
                {
                    CaptureFailed?.Invoke(this, exception);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Release the worker first, then recheck: a flag set just after the loop's last
            // exchange would otherwise never start a drain.
            Interlocked.Exchange(ref captureWorkerRunning, 0);
            if (!disposed
                && Volatile.Read(ref capturePending) == 1
                && Interlocked.CompareExchange(ref captureWorkerRunning, 1, 0) == 0)
            {
                _ = DrainCaptureQueueAsync();
            }
        }
    }

    /// <summary>
    /// Up to five attempts; a busy clipboard waits 18, 36, 54, then 72 ms, and the fifth failure
    /// falls through to the outer catches.
    /// </summary>
    private async Task CaptureLatestAsync(CancellationToken token)
    {
        try
        {
            // Windows 可能仍由其他进程持有剪贴板锁，稍后再读取。
            for (int attempt = 0; attempt < 5; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    ClipboardCapture? capture = await ReadCurrentCaptureAsync();
                    if (capture is null)
                    {
                        return;
                    }
                    await repository.AddAsync(capture);
                    return;
                }
                catch (COMException) when (attempt < 4)
                {
                    // Delay grows with the attempt: 18 × (attempt + 1) ms.
                    await Task.Delay(18 * (attempt + 1), token);
                }
                catch (ExternalException) when (attempt < 4)
                {
                    await Task.Delay(18 * (attempt + 1), token);
                }
            }
        }
        catch (COMException)
        {
            // 剪贴板在连续重试后仍被占用；保持监听继续可用。
        }
        catch (ExternalException)
        {
            // 另一个程序一直占用剪贴板时，放弃本次捕获并保留监听。
        }
    }

    private static async Task<ClipboardCapture?> ReadCurrentCaptureAsync()
    {
        // Checked first so a replayed entry is dropped before any other format is read.
        if (System.Windows.Clipboard.ContainsData(ReplayFormat))
        {
            return null;
        }

        string? source = GetForegroundProcessName();
        // Order matters: file lists, then images, then text, so a copy offering several formats is
        // recorded once as the richest kind.
        if (System.Windows.Clipboard.ContainsFileDropList())
        {
            string[] paths = System.Windows.Clipboard.GetFileDropList().Cast<string>().ToArray();
            return paths.Length == 0
                ? null
                : new ClipboardCapture(
                    ClipboardItemKind.Files,
                    paths.Length == 1 ? Path.GetFileName(paths[0]) : $"{paths.Length} 个文件",
                    null,
                    null,
                    paths,
                    source,
                    DateTimeOffset.UtcNow);
        }

        if (System.Windows.Clipboard.ContainsImage())
        {
            BitmapSource? image = System.Windows.Clipboard.GetImage();
            if (image is null)
            {
                return null;
            }
            // Freezing makes the bitmap usable from the Task.Run thread that encodes it.
            image.Freeze();
            byte[] bytes = await Task.Run(() => ImageCodec.EncodePng(image));
            return new ClipboardCapture(
                ClipboardItemKind.Image,
                $"图片 · {image.PixelWidth} × {image.PixelHeight}",
                null,
                bytes,
                null,
                source,
                DateTimeOffset.UtcNow);
        }

        if (!System.Windows.Clipboard.ContainsText(TextDataFormat.UnicodeText))
        {
            return null;
        }
        string? text = System.Windows.Clipboard.GetText(TextDataFormat.UnicodeText);
        // Empty or whitespace-only text is not recorded.
        return string.IsNullOrWhiteSpace(text)
            ? null
            : new ClipboardCapture(
                ClipboardItemKind.Text,
                BuildTextTitle(text),
                text,
                null,
                null,
                source,
                DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Title is the trimmed first line; over 80 characters it becomes 77 characters plus an
    /// ellipsis, e.g. a 100-character line gives 78 characters.
    /// </summary>
    private static string BuildTextTitle(string text)
    {
        string normalized = text.Replace("\r", string.Empty, StringComparison.Ordinal);
        string firstLine = normalized.Split('\n', 2)[0].Trim();
        return firstLine.Length <= 80 ? firstLine : firstLine[..77] + "…";
    }

    private static string? GetForegroundProcessName()
    {
        nint foreground = NativeMethods.GetForegroundWindow();
        if (foreground == 0)
        {
            return null;
        }
        NativeMethods.GetWindowThreadProcessId(foreground, out uint processId);
        try
        {
            return System.Diagnostics.Process.GetProcessById((int)processId).ProcessName;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
