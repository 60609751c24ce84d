using Clipture.Core.Clipboard;

namespace Clipture.Tests;

public class ClipboardTextAnalysisTests
{
    /// <summary>
    /// Only http and https count as URLs, and only when the trimmed text is the URL alone. Three
    /// and six hex digits make a colour; five do not. A single fragment stays plain text.
    /// </summary>
    [Theory]
    [InlineData("{\"a\":[1,2]}", ClipboardTextKind.Json)]
    [InlineData("[\"https://example.com\"]", ClipboardTextKind.Json)]
    [InlineData("{not json", ClipboardTextKind.PlainText)]
    [InlineData("  https://example.com/a?b=1 ", ClipboardTextKind.Url)]
    [InlineData("ftp://example.com", ClipboardTextKind.PlainText)]
    [InlineData("see https://example.com", ClipboardTextKind.PlainText)]
    [InlineData("#1e88e5", ClipboardTextKind.Color)]
    [InlineData("#abcde", ClipboardTextKind.PlainText)]
    [InlineData("# Title\nbody", ClipboardTextKind.Markdown)]
    [InlineData("a [link](https://example.com)", ClipboardTextKind.Markdown)]
    [InlineData("var x = 1;\nvar y = 2;", ClipboardTextKind.Code)]
    [InlineData("var x", ClipboardTextKind.PlainText)]
    [InlineData("42", ClipboardTextKind.PlainText)]
    public void TextIsClassifiedByItsContent(string text, ClipboardTextKind kind)
    {
        Assert.Equal(kind, ClipboardTextAnalysis.Analyze(text).Kind);
    }

    [Fact]
    public void AnalysisPreparesTheTextForDisplay()
    {
        var json = ClipboardTextAnalysis.Analyze("{\"名字\":\"张三\",\"html\":\"<b>&\"}");
        var url = ClipboardTextAnalysis.Analyze(" https://example.com ");
        var color = ClipboardTextAnalysis.Analyze(" #abc ");

        // Characters show as written, not as escape codes.
        Assert.Equal("{\n  \"名字\": \"张三\",\n  \"html\": \"<b>&\"\n}", json.DisplayText.ReplaceLineEndings("\n"));
        // JSON is shown in a monospaced font.
        Assert.True(json.UsesMonospacedFont);
        Assert.Equal(new Uri("https://example.com"), url.Url);
        // Url is parsed from the trimmed text, while DisplayText keeps the original spaces.
        Assert.Equal(" https://example.com ", url.DisplayText);
        // A colour is trimmed and uppercased for display.
        Assert.Equal("#ABC", color.DisplayText);
        Assert.Equal("颜色", color.Title);
    }
}
