/*
 * Plain records and enums describing clipboard history: a raw capture carrying optional PNG bytes
 * and a file list, a stored item with a payload path and content hash, filter queries, and result
 * pages.
 */
namespace Clipture.Core.Clipboard;

public sealed record ClipboardHistoryItem(
    Guid Id,
    ClipboardItemKind Kind,
    string Title,
    string Text,
    string PayloadPath,
    string SourceApplication,
    DateTimeOffset CreatedAt,
    string ContentHash);

public sealed record ClipboardCapture(
    ClipboardItemKind Kind,
    string Title,
    string Text,
    byte[]? ImagePng,
    IReadOnlyList<string> Files,
    string SourceApplication,
    DateTimeOffset CreatedAt);

public sealed record ClipboardHistoryQuery(
    string Text = "",
    ClipboardItemKind? Kind = null,
    string? SourceApplication = null,
    DateTimeOffset? Before = null,
    Guid? BeforeId = null,
    int Limit = 240);

/// <summary>
/// NextBefore and NextBeforeId are nullable and mirror the query's Before and BeforeId fields, so a
/// page's values can seed the next query.
/// </summary>
public sealed record ClipboardHistoryPage(
    IReadOnlyList<ClipboardHistoryItem> Items,
    DateTimeOffset? NextBefore,
    Guid? NextBeforeId,
    bool HasMore);

public sealed record ClipboardHistorySource(string ApplicationName, int ItemCount);

public enum ClipboardItemKind
{
    Text,
    Image,
    Files
}

public enum ClipboardTextKind
{
    PlainText,
    Url,
    Json,
    Color,
    Markdown,
    Code
}
