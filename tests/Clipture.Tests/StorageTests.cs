using Clipture.Core.Clipboard;
using Clipture.Core.Geometry;
using Clipture.Core.Settings;
using Clipture.Platform.Windows.Clipboard;
using Clipture.Platform.Windows.Storage;
using Microsoft.Data.Sqlite;

namespace Clipture.Tests;

public sealed class StorageTests : IDisposable
{
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Each test instance gets its own GUID-named root, so tests never share a database or payload
    /// files.
    /// </summary>
    private readonly AppDataPaths paths = new(Path.Combine(Path.GetTempPath(), "clipture-tests-" + Guid.NewGuid()));
    private readonly ClipboardHistoryRepository repository;

    public StorageTests()
    {
        repository = new ClipboardHistoryRepository(paths);
        // A constructor cannot await, so initialization blocks here.
        repository.InitializeAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, so the pools are cleared before
        // the directory can be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(paths.Root, recursive: true);
    }

    private static ClipboardCapture Text(string text, string source, int minute) =>
        new(ClipboardItemKind.Text, text, text, null, [], source, Start.AddMinutes(minute));

    private static ClipboardCapture Image(byte[] png, string source, int minute) =>
        new(ClipboardItemKind.Image, "图片 · 1 × 1", string.Empty, png, [], source, Start.AddMinutes(minute));

    private async Task<IReadOnlyList<ClipboardHistoryItem>> Query(ClipboardHistoryQuery query) =>
        (await repository.QueryAsync(query)).Items;

    [Fact]
    public async Task CopiesOfEachKindAreKeptAndFoundByTheirFilters()
    {
        await repository.AddAsync(Text("Hello World", "notepad", 1));
        await repository.AddAsync(Image([1, 2, 3], "mspaint", 2));
        // Text and source are null here. The stored text is built from the paths joined with "\n",
        // and the missing source is stored as an empty string.
        await repository.AddAsync(new ClipboardCapture(ClipboardItemKind.Files, "2 个文件", null!, null, [@"C:\a.txt", @"C:\b.txt"], null!, Start.AddMinutes(3)));

        var all = await Query(new ClipboardHistoryQuery());
        // Results come newest first.
        Assert.Equal([ClipboardItemKind.Files, ClipboardItemKind.Image, ClipboardItemKind.Text], all.Select(item => item.Kind));
        Assert.Equal("C:\\a.txt\nC:\\b.txt", all[0].Text);
        Assert.Equal(string.Empty, all[0].SourceApplication);
        Assert.Equal(Start.AddMinutes(3), all[0].CreatedAt);
        // Image bytes go to a payload file, and text entries have an empty payload path.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(all[1].PayloadPath));
        Assert.Equal(string.Empty, all[2].PayloadPath);

        Assert.Equal("Hello World", Assert.Single(await Query(new ClipboardHistoryQuery("hello world"))).Text);
        Assert.Equal(ClipboardItemKind.Files, Assert.Single(await Query(new ClipboardHistoryQuery("B.TXT"))).Kind);
        Assert.Equal(ClipboardItemKind.Image, Assert.Single(await Query(new ClipboardHistoryQuery(Kind: ClipboardItemKind.Image))).Kind);
        Assert.Equal("notepad", Assert.Single(await Query(new ClipboardHistoryQuery(SourceApplication: "notepad"))).SourceApplication);
        Assert.Empty(await Query(new ClipboardHistoryQuery("hello", Kind: ClipboardItemKind.Image)));
    }

    [Fact]
    public async Task RepeatedCopyMovesToTheTopWithoutASecondEntry()
    {
        await repository.AddAsync(Text("same", "notepad", 1));
        await repository.AddAsync(Text("other", "notepad", 2));
        await repository.AddAsync(Text("same", "code", 3));
        // The same path copied as a file and as text stays two entries.
        await repository.AddAsync(new ClipboardCapture(ClipboardItemKind.Files, "a.txt", null!, null, [@"C:\a.txt"], "explorer", Start.AddMinutes(4)));
        await repository.AddAsync(Text(@"C:\a.txt", "notepad", 5));

        var items = await Query(new ClipboardHistoryQuery());

        // Copying "same" again keeps one entry and moves it to the top. It takes the later source
        // and time ("code", minute 3).
        Assert.Equal([@"C:\a.txt", @"C:\a.txt", "same", "other"], items.Select(item => item.Text));
        Assert.Equal([ClipboardItemKind.Text, ClipboardItemKind.Files], items.Take(2).Select(item => item.Kind));
        Assert.Equal("explorer", items[1].SourceApplication);
        Assert.Equal("code", items[2].SourceApplication);
        Assert.Equal(Start.AddMinutes(3), items[2].CreatedAt);
    }

    [Fact]
    public async Task PagingReturnsEveryEntryOnceInOrder()
    {
        // Two entries share each time, so paging must fall back to the id.
        for (var index = 0; index < 7; index++)
        {
            // index / 2 gives the minutes 0,0,1,1,2,2,3.
            await repository.AddAsync(Text($"entry {index}", "notepad", index / 2));
        }

        var seen = new List<ClipboardHistoryItem>();
        var query = new ClipboardHistoryQuery(Limit: 3);
        ClipboardHistoryPage page;
        do
        {
            page = await repository.QueryAsync(query);
            seen.AddRange(page.Items);
            // The cursor needs both the last time and the last id, since a time alone would skip
            // or repeat the tied entry.
            query = query with { Before = page.NextBefore, BeforeId = page.NextBeforeId };
        }
        while (page.HasMore);

        // Seven entries in pages of 3 give pages of 3, 3 and 1, and the last page carries no
        // cursor.
        Assert.Single(page.Items);
        Assert.Null(page.NextBefore);
        Assert.Equal(7, seen.Select(item => item.Id).Distinct().Count());
        // Ties in time are ordered by the id's string form, descending.
        Assert.Equal(seen.OrderByDescending(item => item.CreatedAt).ThenByDescending(item => item.Id.ToString()), seen);
    }

    [Fact]
    public async Task SourcesAreCountedLargestFirst()
    {
        await repository.AddAsync(Text("a", "notepad", 1));
        await repository.AddAsync(Text("b", "code", 2));
        await repository.AddAsync(Text("c", "code", 3));
        // An entry with an empty source is not counted as a source.
        await repository.AddAsync(Text("d", string.Empty, 4));

        Assert.Equal([new ClipboardHistorySource("code", 2), new ClipboardHistorySource("notepad", 1)], await repository.SourcesAsync());
    }

    [Fact]
    public async Task RemovalsDeleteRowsAndTheirPayloadFiles()
    {
        // Expiry is measured from the real clock, so these times are relative to now. The 40-day
        // entry falls outside 30 days and the 1-day entry stays.
        var now = DateTimeOffset.UtcNow;
        await repository.AddAsync(Image([1], "paint", 0) with { CreatedAt = now.AddDays(-40) });
        await repository.AddAsync(Image([2], "paint", 0) with { CreatedAt = now.AddDays(-1) });
        await repository.AddAsync(Text("kept", "notepad", 0) with { CreatedAt = now });
        var before = await Query(new ClipboardHistoryQuery());

        await repository.RemoveExpiredAsync(30);
        var afterExpiry = await Query(new ClipboardHistoryQuery());
        Assert.Equal(2, afterExpiry.Count);
        // before is newest first, so index 2 is the 40-day image.
        Assert.False(File.Exists(before[2].PayloadPath));
        Assert.True(File.Exists(before[1].PayloadPath));

        await repository.DeleteAsync(before[1].Id);
        Assert.Equal("kept", Assert.Single(await Query(new ClipboardHistoryQuery())).Text);
        Assert.False(File.Exists(before[1].PayloadPath));

        await repository.AddAsync(Image([3], "paint", 0));
        await repository.ClearAsync();
        Assert.Empty(await Query(new ClipboardHistoryQuery()));
        // Clearing also empties the payload directory.
        Assert.Empty(Directory.GetFiles(paths.HistoryPayloadDirectory));
    }

    [Fact]
    public async Task LikeWildcardsInTheSearchMatchOnlyThemselves()
    {
        await repository.AddAsync(Text("100% done", "notepad", 1));
        await repository.AddAsync(Text("1000 done", "notepad", 2));
        await repository.AddAsync(Text("a_b", "notepad", 3));
        await repository.AddAsync(Text("axb", "notepad", 4));

        // "%" and "_" are matched literally, so "1000 done" and "axb" must not match.
        Assert.Equal("100% done", Assert.Single(await Query(new ClipboardHistoryQuery("0%"))).Text);
        Assert.Equal("a_b", Assert.Single(await Query(new ClipboardHistoryQuery("a_"))).Text);
    }

    [Fact]
    public void SettingsAreSavedAndLoadedWhole()
    {
        var store = new JsonSettingsStore(paths);
        // With no file, Load returns the defaults.
        Assert.Equal(new AppSettings(), store.Load());
        // The negative X keeps a region on a monitor left of the primary one.
        var settings = new AppSettings
        {
            CaptureHotkey = "Ctrl+Shift+1",
            ClipboardHotkey = "Alt+V",
            ReselectHotkey = "Win+R",
            ColorPickerHotkey = "Ctrl+Alt+K",
            ClipboardHistoryEnabled = false,
            ClipboardPanelMode = ClipboardPanelMode.Popover,
            LaunchAtLogin = false,
            PlayCaptureSound = false,
            ShowSelectionBorder = false,
            IncludeWindowPresentation = false,
            ClipboardRetentionDays = 30,
            LastCaptureRegion = new PixelRect(-1900, 20, 640, 480)
        };

        store.Save(settings);
        // Saving twice must leave only settings.json, with no temporary or backup file beside it.
        store.Save(settings);

        Assert.Equal(settings, store.Load());
        Assert.Equal(["settings.json"], Directory.GetFiles(paths.Root, "settings*").Select(Path.GetFileName));
    }

    [Fact]
    public void PreviousDefaultCaptureHotkeyLoadsAsTheNewDefault()
    {
        var store = new JsonSettingsStore(paths);

        // Only CaptureHotkey is migrated. Another hotkey holding the old default text keeps it,
        // and any other saved value loads unchanged.
        store.Save(new AppSettings { CaptureHotkey = AppSettings.PreviousDefaultCaptureHotkey, ReselectHotkey = AppSettings.PreviousDefaultCaptureHotkey });
        var migrated = store.Load();
        store.Save(new AppSettings { CaptureHotkey = "Ctrl+Alt+B" });

        Assert.Equal(AppSettings.DefaultCaptureHotkey, migrated.CaptureHotkey);
        Assert.Equal(AppSettings.PreviousDefaultCaptureHotkey, migrated.ReselectHotkey);
        Assert.Equal("Ctrl+Alt+B", store.Load().CaptureHotkey);
    }
}
