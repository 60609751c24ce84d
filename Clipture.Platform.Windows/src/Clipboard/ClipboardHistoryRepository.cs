using System.IO;
using System.Security.Cryptography;
using System.Text;
using Clipture.Core.Clipboard;
using Clipture.Platform.Windows.Storage;
using Microsoft.Data.Sqlite;

namespace Clipture.Platform.Windows.Clipboard;

/// <summary>
/// The clipboard history in SQLite, one connection per call. Image payloads are PNG files named by
/// the entry's id; CreatedAt is stored as UTC ticks so ordering and paging compare exactly.
/// </summary>
public sealed class ClipboardHistoryRepository
{
    private const string Columns = "id, kind, title, text, payload_path, source_application, created_at, content_hash";
    private readonly AppDataPaths paths;
    private readonly string connectionString;

    public ClipboardHistoryRepository(AppDataPaths paths)
    {
        this.paths = paths;
        connectionString = new SqliteConnectionStringBuilder { DataSource = paths.HistoryDatabase }.ToString();
    }

    public async Task InitializeAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS clipboard_items (
                id TEXT PRIMARY KEY,
                kind INTEGER NOT NULL,
                title TEXT NOT NULL,
                text TEXT NOT NULL,
                payload_path TEXT NOT NULL,
                source_application TEXT NOT NULL,
                created_at INTEGER NOT NULL,
                content_hash TEXT NOT NULL UNIQUE);
            CREATE INDEX IF NOT EXISTS ix_clipboard_items_created ON clipboard_items (created_at DESC, id DESC);
            CREATE INDEX IF NOT EXISTS ix_clipboard_items_source ON clipboard_items (source_application);
            """;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A copy whose kind and content are already stored moves that entry to the top instead of
    /// adding another; the same content copied as another kind is an entry of its own.
    /// </summary>
    public async Task AddAsync(ClipboardCapture capture)
    {
        var files = capture.Files ?? [];
        var text = capture.Kind == ClipboardItemKind.Files ? string.Join('\n', files) : capture.Text ?? string.Empty;
        var content = capture.Kind == ClipboardItemKind.Image ? capture.ImagePng ?? [] : Encoding.UTF8.GetBytes(text);
        var hash = $"{capture.Kind}:{Convert.ToHexString(SHA256.HashData(content))}";
        var source = capture.SourceApplication ?? string.Empty;

        await using var connection = await OpenAsync();
        await using (var update = connection.CreateCommand())
        {
            update.CommandText = "UPDATE clipboard_items SET created_at = @createdAt, source_application = @source WHERE content_hash = @hash";
            update.Parameters.AddWithValue("@createdAt", capture.CreatedAt.UtcTicks);
            update.Parameters.AddWithValue("@source", source);
            update.Parameters.AddWithValue("@hash", hash);
            if (await update.ExecuteNonQueryAsync() > 0)
            {
                return;
            }
        }

        var id = Guid.NewGuid();
        var payloadPath = string.Empty;
        if (capture.Kind == ClipboardItemKind.Image)
        {
            payloadPath = Path.Combine(paths.HistoryPayloadDirectory, $"{id}.png");
            await File.WriteAllBytesAsync(payloadPath, content);
        }

        await using var insert = connection.CreateCommand();
        insert.CommandText = $"INSERT INTO clipboard_items ({Columns}) VALUES (@id, @kind, @title, @text, @payloadPath, @source, @createdAt, @hash)";
        insert.Parameters.AddWithValue("@id", id.ToString());
        insert.Parameters.AddWithValue("@kind", (int)capture.Kind);
        insert.Parameters.AddWithValue("@title", capture.Title ?? string.Empty);
        insert.Parameters.AddWithValue("@text", text);
        insert.Parameters.AddWithValue("@payloadPath", payloadPath);
        insert.Parameters.AddWithValue("@source", source);
        insert.Parameters.AddWithValue("@createdAt", capture.CreatedAt.UtcTicks);
        insert.Parameters.AddWithValue("@hash", hash);
        await insert.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Newest first. Before and BeforeId continue after the last entry of an earlier page.
    /// </summary>
    public async Task<ClipboardHistoryPage> QueryAsync(ClipboardHistoryQuery query)
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        var conditions = new List<string>();
        if (!string.IsNullOrEmpty(query.Text))
        {
            // Backslash escapes the LIKE wildcards, so % and _ in the search only match themselves.
            conditions.Add(@"(title LIKE @pattern ESCAPE '\' OR text LIKE @pattern ESCAPE '\')");
            var escaped = query.Text.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
            command.Parameters.AddWithValue("@pattern", $"%{escaped}%");
        }

        if (query.Kind is { } kind)
        {
            conditions.Add("kind = @kind");
            command.Parameters.AddWithValue("@kind", (int)kind);
        }

        if (query.SourceApplication is { } source)
        {
            conditions.Add("source_application = @source");
            command.Parameters.AddWithValue("@source", source);
        }

        if (query.Before is { } before)
        {
            conditions.Add("(created_at < @before OR (created_at = @before AND id < @beforeId))");
            command.Parameters.AddWithValue("@before", before.UtcTicks);
            command.Parameters.AddWithValue("@beforeId", (query.BeforeId ?? Guid.Empty).ToString());
        }

        var where = conditions.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", conditions);
        // One row past the limit tells whether another page follows.
        command.CommandText = $"SELECT {Columns} FROM clipboard_items {where} ORDER BY created_at DESC, id DESC LIMIT @limit";
        command.Parameters.AddWithValue("@limit", query.Limit + 1);

        var items = new List<ClipboardHistoryItem>();
        await using (var reader = await command.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                items.Add(new ClipboardHistoryItem(
                    Guid.Parse(reader.GetString(0)),
                    (ClipboardItemKind)reader.GetInt32(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    new DateTimeOffset(reader.GetInt64(6), TimeSpan.Zero),
                    reader.GetString(7)));
            }
        }

        var hasMore = items.Count > query.Limit;
        if (hasMore)
        {
            items.RemoveAt(items.Count - 1);
        }

        return new ClipboardHistoryPage(
            items,
            hasMore ? items[^1].CreatedAt : null,
            hasMore ? items[^1].Id : null,
            hasMore);
    }

    public async Task<IReadOnlyList<ClipboardHistorySource>> SourcesAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT source_application, COUNT(*) AS item_count FROM clipboard_items
            WHERE source_application <> ''
            GROUP BY source_application
            ORDER BY item_count DESC, source_application
            """;
        var sources = new List<ClipboardHistorySource>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            sources.Add(new ClipboardHistorySource(reader.GetString(0), reader.GetInt32(1)));
        }

        return sources;
    }

    public Task DeleteAsync(Guid id) => RemoveWhereAsync("id = @value", id.ToString());

    public Task ClearAsync() => RemoveWhereAsync("1 = 1", null);

    public Task RemoveExpiredAsync(int retentionDays) =>
        RemoveWhereAsync("created_at < @value", DateTimeOffset.UtcNow.AddDays(-retentionDays).UtcTicks);

    /// <summary>
    /// Deletes the matching rows, then their payload files.
    /// </summary>
    private async Task RemoveWhereAsync(string condition, object? value)
    {
        var payloads = new List<string>();
        await using (var connection = await OpenAsync())
        {
            await using var transaction = connection.BeginTransaction();
            await using (var select = connection.CreateCommand())
            {
                select.CommandText = $"SELECT payload_path FROM clipboard_items WHERE payload_path <> '' AND {condition}";
                if (value is not null) select.Parameters.AddWithValue("@value", value);
                await using var reader = await select.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    payloads.Add(reader.GetString(0));
                }
            }

            await using (var delete = connection.CreateCommand())
            {
                delete.CommandText = $"DELETE FROM clipboard_items WHERE {condition}";
                if (value is not null) delete.Parameters.AddWithValue("@value", value);
                await delete.ExecuteNonQueryAsync();
            }

            await transaction.CommitAsync();
        }

        foreach (var payload in payloads)
        {
            File.Delete(payload);
        }
    }

    private async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync();
        return connection;
    }
}
