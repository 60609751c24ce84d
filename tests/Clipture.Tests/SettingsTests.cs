using Clipture.Core.Settings;

namespace Clipture.Tests;

public class HotkeyGestureTests
{
    [Fact]
    public void AliasesInAnyCaseParseAndFormatBackCanonically()
    {
        // Case, spaces around parts, alias names and modifier order in the input do not matter;
        // the output always lists modifiers as Win, Ctrl, Alt, Shift.
        var gesture = HotkeyGesture.Parse(" shift + ALT+control+windows+q");

        Assert.Equal(new HotkeyGesture(true, true, true, true, 'Q'), gesture);
        Assert.Equal("Win+Ctrl+Alt+Shift+Q", gesture.ToString());
        // Formatting and parsing again must give back the same gesture.
        Assert.Equal(gesture, HotkeyGesture.Parse(gesture.ToString()));
        // Only the parsed gestures are compared, so the default string may differ in case or order
        // from this text.
        Assert.Equal(HotkeyGesture.Parse(AppSettings.DefaultCaptureHotkey), HotkeyGesture.Parse("ctrl+win+a"));
    }

    [Theory]
    [InlineData("Ctrl++A", "快捷键中存在空的按键或修饰键。")]
    [InlineData("Ctrl+A+", "快捷键中存在空的按键或修饰键。")]
    [InlineData("A", "全局快捷键需要至少一个修饰键和一个字母或数字键。")]
    [InlineData("Ctrl+F1", "快捷键主键需要使用字母或数字。")]
    [InlineData("Ctrl+-", "快捷键主键需要使用字母或数字。")]
    [InlineData("Ctrl+Control+A", "快捷键中不能重复使用同一个修饰键。")]
    [InlineData("Win+Alt+alt+A", "快捷键中不能重复使用同一个修饰键。")]
    [InlineData("Hyper+A", "不认识这个快捷键修饰键：Hyper。")]
    public void MalformedGesturesAreRefusedWithTheirReason(string text, string message)
    {
        // The exact message text is asserted, so rewording a parse error breaks this test.
        Assert.Equal(message, Assert.Throws<FormatException>(() => HotkeyGesture.Parse(text)).Message);
    }

    [Fact]
    public void BlankGestureIsAnArgumentError()
    {
        // Blank input is an argument error rather than a FormatException; ThrowsAny also accepts
        // derived types.
        Assert.ThrowsAny<ArgumentException>(() => HotkeyGesture.Parse(" "));
    }

    [Fact]
    public void TrayOpensHistoryOnlyWhenItIsEnabled()
    {
        Assert.Equal(ClipboardPanelMode.Popover, TrayIconInteractionPolicy.HistoryMode(true, ClipboardPanelMode.Popover));
        // With history disabled the result is null even though a panel mode is passed.
        Assert.Null(TrayIconInteractionPolicy.HistoryMode(false, ClipboardPanelMode.Docked));
    }
}
