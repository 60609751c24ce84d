/*
 * Sorts clipboard text into one kind by running checks in a fixed order: JSON, http or https URL,
 * hex color, Markdown, multi-line code, and finally plain text. The first match wins, so "[a](b)"
 * starts like JSON but fails to parse and falls through to Markdown. JSON is shown pretty-printed
 * and colors are shown upper-cased. Every other kind keeps the original untrimmed text.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Clipture.Core.Clipboard;

public sealed record ClipboardTextAnalysis(
    ClipboardTextKind Kind,
    string DisplayText,
    Uri? Url = null)
{
    public bool UsesMonospacedFont => Kind is ClipboardTextKind.Json or ClipboardTextKind.Code;

    public string Title => Kind switch
    {
        ClipboardTextKind.Url => "链接",
        ClipboardTextKind.Json => "JSON",
        ClipboardTextKind.Color => "颜色",
        ClipboardTextKind.Markdown => "Markdown",
        ClipboardTextKind.Code => "代码",
        _ => "纯文本"
    };

    public static ClipboardTextAnalysis Analyze(string text)
    {
        var trimmed = text.Trim();
        if (TryFormatJson(trimmed, out var formatted))
        {
            return new ClipboardTextAnalysis(ClipboardTextKind.Json, formatted);
        }

        if (!trimmed.Any(char.IsWhiteSpace)
            && Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return new ClipboardTextAnalysis(ClipboardTextKind.Url, text, uri);
        }

        // Accepts 3, 4, 6 or 8 hex digits, so "#fff" becomes "#FFF", while 5 or 7 digits fail.
        if (Regex.IsMatch(trimmed, @"^#(?:[0-9a-fA-F]{3,4}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$"))
        {
            return new ClipboardTextAnalysis(ClipboardTextKind.Color, trimmed.ToUpperInvariant());
        }

        string[] markdownMarkers = ["# ", "## ", "- [ ] ", "- [x] ", "](", "**"];
        // Markers can match anywhere in the text, not only at a line start, so "a ** b" counts as
        // Markdown.
        if (markdownMarkers.Any(trimmed.Contains))
        {
            return new ClipboardTextAnalysis(ClipboardTextKind.Markdown, text);
        }

        string[] codeMarkers = ["func ", "class ", "struct ", "enum ", "import ", "let ", "var ", "const ", "def ", "#include", "=>", "</", "SELECT ", "CREATE TABLE"];
        // Needs both a newline and a marker. Markers are case sensitive, so a single line "var x"
        // or the lowercase "select " stays plain text.
        if (text.Contains('\n') && codeMarkers.Any(text.Contains))
        {
            return new ClipboardTextAnalysis(ClipboardTextKind.Code, text);
        }

        return new ClipboardTextAnalysis(ClipboardTextKind.PlainText, text);
    }

    private static bool TryFormatJson(string text, out string formatted)
    {
        formatted = string.Empty;
        // The first-character check skips parsing for bare scalars such as "42" or "true", so
        // these are never treated as JSON.
        if (string.IsNullOrWhiteSpace(text) || text[0] is not ('[' or '{'))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            // The text is only shown, so characters stay as written rather than escaped.
            formatted = JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON returns false with an empty result, and Analyze moves on to its next
            // check.
            return false;
        }
    }
}
