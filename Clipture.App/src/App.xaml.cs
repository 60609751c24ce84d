/*
 * Runs the app as a single-instance tray program that wires settings, clipboard history, screen
 * capture, OCR and global hotkeys together on the WPF dispatcher. A named mutex decides whether
 * this process is the first instance; a later process only sets one of three named events and
 * exits, and the first instance turns each event into a UI action. Startup builds services in
 * dependency order: the message window before hotkeys and the clipboard monitor, and the history
 * repository before the monitor. Settings changes go through TryApplySettings, which applies,
 * saves and rolls back as one unit, keeping the in-memory settings, hotkeys, login startup,
 * monitor and tray menu in step.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Clipture.App;
using Clipture.App.Appearance;
using Clipture.App.Capture;
using Clipture.App.Clipboard;
using Clipture.App.Controls;
using Clipture.Core.Geometry;
using Clipture.Core.Settings;
using Clipture.Platform.Windows.Capture;
using Clipture.Platform.Windows.Clipboard;
using Clipture.Platform.Windows.Input;
using Clipture.Platform.Windows.Interop;
using Clipture.Platform.Windows.Ocr;
using Clipture.Platform.Windows.Storage;

namespace Clipture.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The "Local\" prefix puts the mutex and the three request events in the current session's
    /// namespace, so instances in other user sessions do not see each other.
    /// </summary>
    private const string InstanceMutexName = @"Local\BrimeVik.Clipture.Windows";
    private const string SettingsRequestName = @"Local\BrimeVik.Clipture.Windows.Settings";
    private const string HistoryRequestName = @"Local\BrimeVik.Clipture.Windows.History";
    private const string CaptureRequestName = @"Local\BrimeVik.Clipture.Windows.Capture";

    /// <summary>
    /// Replaced as a whole by record copies, never mutated; SaveLastRegion, TryApplySettings and
    /// RestorePreviousSettings are the only places that reassign it after startup.
    /// </summary>
    private AppSettings settings = new();
    private NativeMessageWindow? messageWindow;
    private GlobalHotkeyService? hotkeys;
    private ClipboardMonitor? clipboardMonitor;
    private ClipboardHistoryRepository? historyRepository;
    private ClipboardBridge? clipboardBridge;
    private LocalOcrService? ocrService;
    private readonly StartupRegistrationService startupRegistration = new();
    private ForegroundPasteService? pasteService;
    private JsonSettingsStore? settingsStore;
    private CaptureCoordinator? captureCoordinator;
    private System.Windows.Forms.NotifyIcon? trayIcon;
    private ClipboardHistoryWindow? historyWindow;
    private SettingsWindow? settingsWindow;
    private ToolStripMenuItem? captureTrayItem;
    private ToolStripMenuItem? historyTrayItem;
    private ToolStripMenuItem? reselectTrayItem;
    private ToolStripMenuItem? colorPickerTrayItem;
    private AppDataPaths? dataPaths;
    private Mutex? instanceMutex;
    /// <summary>
    /// Auto-reset named events that a second instance sets to ask this process to open settings,
    /// history or capture.
    /// </summary>
    private EventWaitHandle? settingsRequest;
    private EventWaitHandle? historyRequest;
    private EventWaitHandle? captureRequest;
    /// <summary>
    /// Thread-pool waits on the request events; they are unregistered in OnExit before the events
    /// are disposed.
    /// </summary>
    private RegisteredWaitHandle? settingsRequestRegistration;
    private RegisteredWaitHandle? historyRequestRegistration;
    private RegisteredWaitHandle? captureRequestRegistration;

    /// <summary>
    /// Ties a fixed hotkey identifier and user-facing label to a parsed gesture and the action it
    /// runs; the label only feeds the startup warning text.
    /// </summary>
    private sealed record HotkeyRegistration(int Identifier, string Label, HotkeyGesture Gesture, Action Action);

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SystemThemeService.Initialize(this);
        // Requests initial ownership; firstInstance is true only when this call created the mutex,
        // so an existing owner means another instance is running.
        instanceMutex = new Mutex(true, InstanceMutexName, out var firstInstance);
        if (!firstInstance)
        {
            // The duplicate process hands its command line to the running instance, then drops its
            // mutex handle and clears the field so OnExit does not release a mutex it never owned.
            SignalExistingInstance(e.Args);
            instanceMutex.Dispose();
            instanceMutex = null;
            Shutdown();
            return;
        }

        // The events are created before the slow initialisation so a second instance launched
        // meanwhile can open them; an auto-reset event stays signalled until a wait consumes it,
        // so such a request fires once RegisterInstanceRequestEvents runs.
        CreateInstanceRequestEvents();

        try
        {
            dataPaths = new AppDataPaths();
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            settingsStore = new JsonSettingsStore(dataPaths);
            settings = settingsStore.Load();
            TrySyncStartupRegistration(settings.LaunchAtLogin);
            messageWindow = new NativeMessageWindow();
            historyRepository = new ClipboardHistoryRepository(dataPaths);
            // The repository must be initialised before expired entries are pruned and before the
            // clipboard monitor starts writing to it.
            await historyRepository.InitializeAsync();
            await historyRepository.RemoveExpiredAsync(settings.ClipboardRetentionDays);
            clipboardBridge = new ClipboardBridge();
            ocrService = new LocalOcrService();
            pasteService = new ForegroundPasteService();
            captureCoordinator = new CaptureCoordinator(new DesktopCaptureService(), new WindowDiscoveryService(), clipboardBridge, ocrService)
            {
                LastRegion = settings.LastCaptureRegion,
                LastRegionChanged = SaveLastRegion
            };
            // Must follow the coordinator's construction, since ApplyCaptureSettings returns early
            // while the coordinator is null.
            ApplyCaptureSettings();
            ApplyClipboardMonitorSetting();
            // Uses the tolerant builder so a conflicting or invalid shortcut only produces a
            // warning instead of aborting startup.
            hotkeys = CreateStartupHotkeyService(settings, out var hotkeyWarning);
            CreateTrayIcon();
            // Registered last so queued requests only reach handlers once the coordinator,
            // repository and tray exist.
            RegisterInstanceRequestEvents();
            if (hotkeyWarning is not null)
            {
                // Deferred to idle priority so the balloon appears after startup work finishes; it
                // stays up for 5000 ms.
                Dispatcher.BeginInvoke(
                    DispatcherPriority.ApplicationIdle,
                    () => trayIcon?.ShowBalloonTip(5000, "Clipture 已启动", hotkeyWarning, ToolTipIcon.Warning));
            }

            // When both flags are given, --settings wins over --history.
            if (e.Args.Contains("--settings", StringComparer.OrdinalIgnoreCase))
            {
                ShowSettings();
            }
            else if (e.Args.Contains("--history", StringComparer.OrdinalIgnoreCase))
            {
                ShowClipboardHistory();
            }
        }
        catch (Exception exception)
        {
            // dataPaths can still be null if AppDataPaths itself threw, in which case nothing is
            // logged.
            if (dataPaths is not null)
            {
                DiagnosticLog.Write(dataPaths, "Startup", exception);
            }

            MacAlertWindow.Show(null, "Clipture 启动失败", exception.Message);
            // Exit code 1 marks a failed start.
            Shutdown(1);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (dataPaths is not null)
        {
            DiagnosticLog.Write(dataPaths, "Dispatcher", e.Exception);
        }

        // Parents the alert to the active window when one exists, otherwise shows it unowned.
        var owner = Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
        MacAlertWindow.Show(owner, "Clipture 遇到问题", $"已保存诊断记录。\n\n{e.Exception.Message}");
        // Marking the exception handled keeps the tray app running after the alert.
        e.Handled = true;
    }

    private void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        if (dataPaths is not null)
        {
            DiagnosticLog.Write(dataPaths, "BackgroundTask", e.Exception);
        }

        // Marks the exception observed so it is only logged and not escalated by the task
        // scheduler.
        e.SetObserved();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the tray icon first removes it from the notification area before the remaining
        // services shut down.
        trayIcon?.Dispose();
        settingsRequestRegistration?.Unregister(null);
        historyRequestRegistration?.Unregister(null);
        captureRequestRegistration?.Unregister(null);
        settingsRequest?.Dispose();
        historyRequest?.Dispose();
        captureRequest?.Dispose();
        clipboardMonitor?.Dispose();
        ocrService?.Dispose();
        hotkeys?.Dispose();
        messageWindow?.Dispose();

        // Null for a second instance and for a first instance only if startup never reached this
        // far, so release happens only for the owning instance.
        if (instanceMutex is not null)
        {
            instanceMutex.ReleaseMutex();
            instanceMutex.Dispose();
        }

        DispatcherUnhandledException -= OnDispatcherUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        SystemThemeService.Shutdown();
        base.OnExit(e);
    }

    private void CreateInstanceRequestEvents()
    {
        settingsRequest = new EventWaitHandle(false, EventResetMode.AutoReset, SettingsRequestName);
        historyRequest = new EventWaitHandle(false, EventResetMode.AutoReset, HistoryRequestName);
        captureRequest = new EventWaitHandle(false, EventResetMode.AutoReset, CaptureRequestName);
    }

    private void RegisterInstanceRequestEvents()
    {
        // executeOnlyOnce is false, so each Set of an event runs the callback again; BeginInvoke
        // moves the work from the pool thread onto the UI dispatcher without blocking it.
        settingsRequestRegistration = ThreadPool.RegisterWaitForSingleObject(settingsRequest, (_, _) =>
            Dispatcher.BeginInvoke(ShowSettings), null, Timeout.Infinite, false);
        historyRequestRegistration = ThreadPool.RegisterWaitForSingleObject(historyRequest, (_, _) =>
            Dispatcher.BeginInvoke(new Action(ShowClipboardHistory)), null, Timeout.Infinite, false);
        captureRequestRegistration = ThreadPool.RegisterWaitForSingleObject(captureRequest, (_, _) =>
            Dispatcher.BeginInvoke(StartCapture), null, Timeout.Infinite, false);
    }

    private static void SignalExistingInstance(IReadOnlyList<string> arguments)
    {
        // Picks one request: --history wins over --capture, and any other arguments, including
        // none, ask for settings.
        var requestName = arguments.Contains(
            "--history",
            StringComparer.OrdinalIgnoreCase)
            ? HistoryRequestName
            : arguments.Contains("--capture", StringComparer.OrdinalIgnoreCase)
                ? CaptureRequestName
                : SettingsRequestName;
        // Retries while the first instance has not yet created its events: 40 attempts with a 50
        // ms pause after each of the first 39, roughly two seconds at most, after which the
        // request is silently dropped.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            try
            {
                using var request = EventWaitHandle.OpenExisting(requestName);
                request.Set();
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                if (attempt < 39)
                {
                    Thread.Sleep(50);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial is treated as final and ends the retries at once.
                return;
            }
        }
    }

    /// <summary>
    /// All-or-nothing registration used when applying new settings: any parse, duplicate or
    /// registration failure disposes the new service and rethrows to TryApplySettings.
    /// </summary>
    private GlobalHotkeyService CreateHotkeyService(AppSettings candidate)
    {
        var service = new GlobalHotkeyService(messageWindow!);
        try
        {
            foreach (var registration in BuildHotkeyRegistrations(candidate))
            {
                service.Register(registration.Identifier, registration.Gesture, registration.Action);
            }

            return service;
        }
        catch
        {
            service.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Best-effort registration: invalid or duplicate shortcuts give an empty service with a
    /// warning, and each occupied combination is skipped and listed while the others still
    /// register. Other exception types propagate.
    /// </summary>
    private GlobalHotkeyService CreateStartupHotkeyService(AppSettings candidate, out string? warning)
    {
        var service = new GlobalHotkeyService(messageWindow!);
        warning = null;
        IReadOnlyList<HotkeyRegistration> registrations;
        try
        {
            registrations = BuildHotkeyRegistrations(candidate);
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException)
        {
            if (dataPaths is not null)
            {
                DiagnosticLog.Write(dataPaths, "StartupHotkeys", exception);
            }

            warning = "快捷键设置需要调整。请在“设置 → 快捷键”中重新录入。";
            return service;
        }

        var unavailable = new List<string>();

        foreach (var registration in registrations)
        {
            try
            {
                service.Register(registration.Identifier, registration.Gesture, registration.Action);
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                if (dataPaths is not null)
                {
                    DiagnosticLog.Write(dataPaths, "StartupHotkeys", exception);
                }

                // Each entry pairs the feature label with the gesture text, and all entries are
                // joined into one warning.
                unavailable.Add($"{registration.Label}（{registration.Gesture}）");
            }
        }

        if (unavailable.Count > 0)
        {
            warning = "这些快捷键已被占用：" +
                string.Join("、", unavailable) +
                "。请在设置中换一个组合。";
        }

        return service;
    }

    private IReadOnlyList<HotkeyRegistration> BuildHotkeyRegistrations(AppSettings candidate)
    {
        // Identifiers 1 to 4 are fixed per feature; HotkeyGesture.Parse can throw FormatException,
        // which both callers catch.
        var registrations = new[]
        {
            new HotkeyRegistration(1, "智能截图", HotkeyGesture.Parse(candidate.CaptureHotkey), StartCapture),
            new HotkeyRegistration(2, "剪贴板历史", HotkeyGesture.Parse(candidate.ClipboardHotkey), ShowClipboardHistory),
            new HotkeyRegistration(3, "重新截取上次区域", HotkeyGesture.Parse(candidate.ReselectHotkey), ReselectLastRegion),
            new HotkeyRegistration(4, "取色", HotkeyGesture.Parse(candidate.ColorPickerHotkey), PickColor)
        };
        // Duplicate check uses the gesture type's equality; if capture and history parse to the
        // same gesture, only 3 distinct values remain against 4 registrations and
        // InvalidOperationException is thrown, whose message TryApplySettings returns to the
        // settings window.
        if (registrations.Select(item => item.Gesture).Distinct().Count() != registrations.Length)
        {
            throw new InvalidOperationException("每个功能需要使用不同的快捷键。");
        }

        return registrations;
    }

    private void CreateTrayIcon()
    {
        var executable = Environment.ProcessPath ??
            throw new InvalidOperationException("没有找到 Clipture 的程序路径。");
        // The extracted icon is disposed by the using, so the tray keeps a clone of it.
        using var extractedIcon = Icon.ExtractAssociatedIcon(executable) ??
            throw new InvalidOperationException("没有找到 Clipture 的应用图标。");
        trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = (Icon)extractedIcon.Clone(),
            Text = "Clipture",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip()
        };
        // Only left clicks open history; right clicks fall through to the context menu.
        trayIcon.MouseClick += (_, eventArgs) =>
        {
            if (eventArgs.Button != MouseButtons.Left)
            {
                return;
            }

            // A null mode means the click does nothing; popover mode anchors the panel at the
            // cursor, any other mode opens it unanchored.
            var mode = TrayIconInteractionPolicy.HistoryMode(
                settings.ClipboardHistoryEnabled,
                settings.ClipboardPanelMode);
            if (mode is not null)
            {
                ShowClipboardHistory(mode == ClipboardPanelMode.Popover ? Cursor.Position : null);
            }
        };

        // The shortcut text is display-only; the actual hotkeys are registered separately through
        // GlobalHotkeyService.
        captureTrayItem = AddTrayItem("智能截图", (_, _) => StartCapture(), settings.CaptureHotkey);
        historyTrayItem = AddTrayItem("剪贴板历史", (_, _) => ShowClipboardHistory(), settings.ClipboardHotkey);
        var toolsItem = new ToolStripMenuItem("工具");
        trayIcon.ContextMenuStrip.Items.Add(toolsItem);
        reselectTrayItem = AddTrayItem(
            toolsItem.DropDownItems,
            "重新截取上次区域",
            (_, _) => ReselectLastRegion(),
            settings.ReselectHotkey);
        colorPickerTrayItem = AddTrayItem(
            toolsItem.DropDownItems,
            "取色",
            (_, _) => PickColor(),
            settings.ColorPickerHotkey);
        trayIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        AddTrayItem("设置…", (_, _) => ShowSettings());
        trayIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        AddTrayItem("退出 Clipture", (_, _) => Shutdown());
        // Sets the tooltip, which depends on whether clipboard history is enabled.
        RefreshTrayShortcuts();
    }

    /// <summary>
    /// Adds to the top-level menu and so requires trayIcon and its ContextMenuStrip to exist.
    /// </summary>
    private ToolStripMenuItem AddTrayItem(string text, EventHandler handler, string? shortcut = null) =>
        AddTrayItem(trayIcon!.ContextMenuStrip!.Items, text, handler, shortcut);

    private static ToolStripMenuItem AddTrayItem(
        ToolStripItemCollection items,
        string text,
        EventHandler handler,
        string? shortcut = null)
    {
        var item = new ToolStripMenuItem(text);
        // A null shortcut leaves the menu item with no shortcut hint.
        if (shortcut is not null)
        {
            item.ShortcutKeyDisplayString = shortcut;
        }

        item.Click += handler;
        items.Add(item);
        return item;
    }

    /// <summary>
    /// Brings the monitor in line with ClipboardHistoryEnabled and is idempotent: enabling while
    /// running and disabling while stopped change nothing.
    /// </summary>
    private void ApplyClipboardMonitorSetting()
    {
        if (settings.ClipboardHistoryEnabled)
        {
            if (clipboardMonitor is not null)
            {
                return;
            }

            var monitor = new ClipboardMonitor(messageWindow!, historyRepository!);
            monitor.CaptureFailed += ClipboardMonitor_CaptureFailed;
            try
            {
                monitor.Start();
                // The field is set only after Start succeeds, so a failed start leaves no
                // half-started monitor behind; the handler is unhooked and the exception rethrown.
                clipboardMonitor = monitor;
            }
            catch
            {
                monitor.CaptureFailed -= ClipboardMonitor_CaptureFailed;
                monitor.Dispose();
                throw;
            }

            return;
        }

        if (clipboardMonitor is not null)
        {
            clipboardMonitor.CaptureFailed -= ClipboardMonitor_CaptureFailed;
            clipboardMonitor.Dispose();
        }

        clipboardMonitor = null;
    }

    private void ClipboardMonitor_CaptureFailed(object? sender, Exception exception)
    {
        if (dataPaths is not null)
        {
            DiagnosticLog.Write(dataPaths, "ClipboardMonitor", exception);
        }
    }

    /// <summary>
    /// Each target is null-checked so this can run before the tray exists or after partial
    /// construction.
    /// </summary>
    private void RefreshTrayShortcuts()
    {
        if (trayIcon is not null)
        {
            trayIcon.Text = settings.ClipboardHistoryEnabled
                ? "Clipture · 左键打开剪贴板历史 · 右键打开菜单"
                : "Clipture";
        }

        if (captureTrayItem is not null)
        {
            captureTrayItem.ShortcutKeyDisplayString = settings.CaptureHotkey;
        }

        if (historyTrayItem is not null)
        {
            historyTrayItem.ShortcutKeyDisplayString = settings.ClipboardHotkey;
        }

        if (reselectTrayItem is not null)
        {
            reselectTrayItem.ShortcutKeyDisplayString = settings.ReselectHotkey;
        }

        if (colorPickerTrayItem is not null)
        {
            colorPickerTrayItem.ShortcutKeyDisplayString = settings.ColorPickerHotkey;
        }
    }

    /// <summary>
    /// Copies only the three capture options; LastRegion is set at construction and then kept
    /// current through SaveLastRegion.
    /// </summary>
    private void ApplyCaptureSettings()
    {
        if (captureCoordinator is null)
        {
            return;
        }

        captureCoordinator.PlayCaptureSound = settings.PlayCaptureSound;
        captureCoordinator.ShowSelectionBorder = settings.ShowSelectionBorder;
        captureCoordinator.IncludeWindowPresentation = settings.IncludeWindowPresentation;
    }

    /// <summary>
    /// Only these two exception types are logged and swallowed, so login-startup problems do not
    /// stop app startup or a rollback.
    /// </summary>
    private void TrySyncStartupRegistration(bool enabled)
    {
        try
        {
            startupRegistration.SetEnabled(enabled);
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
            if (dataPaths is not null)
            {
                DiagnosticLog.Write(dataPaths, "StartupRegistration", exception);
            }
        }
    }

    /// <summary>
    /// Invoke runs the action on the UI thread and waits for it, so hotkey and thread-pool callers
    /// can use these safely.
    /// </summary>
    private void StartCapture() => Dispatcher.Invoke(() => captureCoordinator?.Start());

    private void ReselectLastRegion() => Dispatcher.Invoke(() => captureCoordinator?.ReselectLastRegion());

    private void PickColor() => Dispatcher.Invoke(() => captureCoordinator?.PickColor());

    /// <summary>
    /// Called by the coordinator when the region changes; the in-memory copy is updated first, so a
    /// failed save only loses persistence, not the current value.
    /// </summary>
    private void SaveLastRegion(PixelRect region)
    {
        settings = settings with { LastCaptureRegion = region };
        try
        {
            settingsStore?.Save(settings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            if (dataPaths is not null)
            {
                DiagnosticLog.Write(dataPaths, "SaveLastRegion", exception);
            }
        }
    }

    private void ShowClipboardHistory() => ShowClipboardHistory(null);

    /// <summary>
    /// A null anchor means a hotkey or menu request; a point means a tray click.
    /// </summary>
    private void ShowClipboardHistory(System.Drawing.Point? trayAnchor) => Dispatcher.Invoke(() =>
    {
        // A running capture session takes priority: when ActivateCaptureSession returns true, the
        // request is dropped.
        if (!settings.ClipboardHistoryEnabled || captureCoordinator?.ActivateCaptureSession() == true)
        {
            return;
        }

        if (historyWindow is { IsVisible: true })
        {
            // A repeated tray click closes a visible panel, while a hotkey or menu request brings
            // it forward.
            if (trayAnchor is not null)
            {
                historyWindow.Close();
            }
            else
            {
                historyWindow.Activate();
            }

            return;
        }

        // Read before the history window is shown, so the paste service still gets the window that
        // had focus before the panel appeared.
        var previousWindow = pasteService!.GetForegroundWindow();
        historyWindow = new ClipboardHistoryWindow(
            historyRepository!,
            clipboardBridge!,
            pasteService,
            previousWindow,
            settings.ClipboardPanelMode,
            trayAnchor);
        // Clearing the field on close makes the next request build a fresh window.
        historyWindow.Closed += (_, _) => historyWindow = null;
        historyWindow.Show();
        historyWindow.Activate();
    });

    private void ShowSettings() => Dispatcher.Invoke(() =>
    {
        if (captureCoordinator?.ActivateCaptureSession() == true)
        {
            return;
        }

        if (settingsWindow is { IsVisible: true })
        {
            settingsWindow.Activate();
            return;
        }

        settingsWindow = new SettingsWindow(settings, historyRepository!);
        // The settings window calls this delegate and shows any non-null string it returns as an
        // error.
        settingsWindow.ApplySettings = TryApplySettings;
        settingsWindow.Closed += (_, _) => settingsWindow = null;
        settingsWindow.Show();
        settingsWindow.Activate();
    });

    /// <summary>
    /// Returns null on success or a user-facing message on failure, after putting back the previous
    /// settings.
    /// </summary>
    private string? TryApplySettings(AppSettings updated)
    {
        var previous = settings;
        // The settings window works on a snapshot, and the coordinator may have saved a newer
        // region since it opened, so the live region is carried over.
        updated = updated with { LastCaptureRegion = previous.LastCaptureRegion };
        var shortcutsChanged =
            previous.CaptureHotkey != updated.CaptureHotkey ||
            previous.ClipboardHotkey != updated.ClipboardHotkey ||
            previous.ReselectHotkey != updated.ReselectHotkey ||
            previous.ColorPickerHotkey != updated.ColorPickerHotkey;

        if (shortcutsChanged)
        {
            // The old hotkeys are released first so that combinations the new set reuses are not
            // blocked by this app's own registrations.
            hotkeys?.Dispose();
            hotkeys = null;
            try
            {
                hotkeys = CreateHotkeyService(updated);
            }
            catch (Exception exception) when (
                exception is System.ComponentModel.Win32Exception or FormatException or InvalidOperationException)
            {
                try
                {
                    // Puts back the old shortcuts with the tolerant builder; if that also throws,
                    // hotkeys stay null and the failure is only logged.
                    hotkeys = CreateStartupHotkeyService(previous, out _);
                }
                catch (Exception restoreException)
                {
                    if (dataPaths is not null)
                    {
                        DiagnosticLog.Write(dataPaths, "RestoreHotkeys", restoreException);
                    }
                }

                // An occupied combination gets a fixed message, while a parse or duplicate error
                // passes its own message through.
                return exception is System.ComponentModel.Win32Exception
                    ? "这个快捷键已被其他应用占用，请换一个组合。"
                    : exception.Message;
            }
        }

        try
        {
            // The login-startup change is made before saving, so RestorePreviousSettings can
            // reverse it if the save fails.
            if (previous.LaunchAtLogin != updated.LaunchAtLogin)
            {
                startupRegistration.SetEnabled(updated.LaunchAtLogin);
            }

            settingsStore!.Save(updated);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            RestorePreviousSettings(previous, updated, shortcutsChanged);
            if (dataPaths is not null)
            {
                DiagnosticLog.Write(dataPaths, "SaveSettings", exception);
            }

            // IOException, or any failure while login startup was left unchanged, maps to the
            // data-folder message. Otherwise UnauthorizedAccessException and
            // InvalidOperationException map to the login-startup message.
            return exception is IOException || previous.LaunchAtLogin == updated.LaunchAtLogin
                ? "设置保存失败，请检查当前用户的本地数据目录。"
                : "Windows 没有接受登录启动设置，请稍后重试。";
        }

        // The in-memory settings change only after the save succeeds.
        settings = updated;
        try
        {
            ApplyClipboardMonitorSetting();
        }
        catch (InvalidOperationException exception)
        {
            if (dataPaths is not null)
            {
                DiagnosticLog.Write(dataPaths, "ClipboardMonitorSetting", exception);
            }

            // The updated settings were already saved at this point, so the rollback also writes
            // the previous settings back to disk.
            RestorePreviousSettings(previous, updated, shortcutsChanged);
            return "Windows 暂时没有开启剪贴板监听，请稍后重试。";
        }

        ApplyCaptureSettings();
        RefreshTrayShortcuts();
        return null;
    }

    /// <summary>
    /// Undoes a partial apply: each step logs its failure instead of throwing, so later steps still
    /// run and the tray and capture options match the restored settings.
    /// </summary>
    private void RestorePreviousSettings(
        AppSettings previous,
        AppSettings attempted,
        bool shortcutsChanged)
    {
        settings = previous;
        if (shortcutsChanged)
        {
            hotkeys?.Dispose();
            // Uses the tolerant builder because the previous shortcuts may themselves now be
            // partly occupied.
            hotkeys = CreateStartupHotkeyService(previous, out _);
        }

        // Login startup is only touched when the attempted change differed.
        if (previous.LaunchAtLogin != attempted.LaunchAtLogin)
        {
            TrySyncStartupRegistration(previous.LaunchAtLogin);
        }

        try
        {
            // Saves the previous settings even if they were never overwritten, which covers the
            // case where the updated settings already reached disk.
            settingsStore?.Save(previous);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            if (dataPaths is not null)
            {
                DiagnosticLog.Write(dataPaths, "RestoreSettings", exception);
            }
        }

        try
        {
            // Stops or restarts the monitor to match the previous ClipboardHistoryEnabled value.
            ApplyClipboardMonitorSetting();
        }
        catch (InvalidOperationException exception)
        {
            if (dataPaths is not null)
            {
                DiagnosticLog.Write(dataPaths, "RestoreClipboardMonitor", exception);
            }
        }

        ApplyCaptureSettings();
        RefreshTrayShortcuts();
    }
}
