/*
 * Defines the fixed button sets for the capture toolbar by composing shared static button
 * instances into three lists: one for region capture, one for the editor and one for scrolling
 * capture. Capture and Editor are built once, when the type is initialized, from the private
 * fields declared above them. Scrolling builds a fresh three-item list on each call from the
 * current pause state.
 */
namespace Clipture.Core.Capture;

/// <summary>截图工具栏按钮定义。</summary>
public static class CaptureToolbarItems
{
    /// <summary>
    /// Each call returns a new list. When isPaused is true the first button is ScrollResume with a
    /// play glyph, otherwise it is ScrollPause. The completion button is a copy of Complete with
    /// only its tooltip changed, so the shared Complete keeps its own tooltip.
    /// </summary>
    public static IReadOnlyList<CaptureToolbarItem> Scrolling(bool isPaused) =>
    [
        new CaptureToolbarItem(isPaused ? CaptureToolbarItemId.ScrollResume : CaptureToolbarItemId.ScrollPause, CaptureToolbarGroup.CaptureMode, isPaused ? "继续滚动" : "暂停滚动", isPaused ? "▶" : "Ⅱ", isPaused ? "继续自动滚动" : "暂停自动滚动", DisplaysTitle: true),
        Cancel,
        Complete with { ToolTip = "完成并复制长截图  Enter" }
    ];

    /// <summary>
    /// Static initializers run in textual order, so these fields must stay above Capture and
    /// Editor; if they were moved below, those lists would hold nulls.
    /// </summary>
    private static readonly CaptureToolbarItem Rectangle = new(CaptureToolbarItemId.Rectangle, CaptureToolbarGroup.Annotation, "矩形", "▭", "矩形标注");
    private static readonly CaptureToolbarItem Ellipse = new(CaptureToolbarItemId.Ellipse, CaptureToolbarGroup.Annotation, "椭圆", "○", "椭圆标注");
    private static readonly CaptureToolbarItem Line = new(CaptureToolbarItemId.Line, CaptureToolbarGroup.Annotation, "直线", "╱", "直线标注");
    private static readonly CaptureToolbarItem Arrow = new(CaptureToolbarItemId.Arrow, CaptureToolbarGroup.Annotation, "箭头", "↗", "箭头标注");
    private static readonly CaptureToolbarItem Pencil = new(CaptureToolbarItemId.Pencil, CaptureToolbarGroup.Annotation, "画笔", "✎", "画笔标注");
    private static readonly CaptureToolbarItem Mosaic = new(CaptureToolbarItemId.Mosaic, CaptureToolbarGroup.Annotation, "马赛克", "▦", "马赛克");
    private static readonly CaptureToolbarItem Text = new(CaptureToolbarItemId.Text, CaptureToolbarGroup.Annotation, "文字", "A", "文字标注");
    private static readonly CaptureToolbarItem Step = new(CaptureToolbarItemId.Step, CaptureToolbarGroup.Annotation, "标注", "①", "添加带说明的编号标注");
    private static readonly CaptureToolbarItem Undo = new(CaptureToolbarItemId.Undo, CaptureToolbarGroup.Annotation, "撤销", "↶", "撤销标注  Ctrl+Z");
    private static readonly CaptureToolbarItem RecognizeText = new(CaptureToolbarItemId.RecognizeText, CaptureToolbarGroup.CaptureMode, "识别文字", "A⌗", "选择并复制截图中的文字");
    private static readonly CaptureToolbarItem Scroll = new(CaptureToolbarItemId.Scroll, CaptureToolbarGroup.CaptureMode, "滚动截图", "↕", "开始滚动截图");
    /// <summary>
    /// Cancel opens the output group in every list and is the only item flagged as a divider.
    /// </summary>
    private static readonly CaptureToolbarItem Cancel = new(CaptureToolbarItemId.Cancel, CaptureToolbarGroup.Output, "取消", "×", "取消  Esc", IsDivider: true);
    private static readonly CaptureToolbarItem Pin = new(CaptureToolbarItemId.Pin, CaptureToolbarGroup.Output, "贴图", "⌖", "贴到桌面");
    private static readonly CaptureToolbarItem More = new(CaptureToolbarItemId.More, CaptureToolbarGroup.Output, "更多", "•••", "更多输出方式");
    private static readonly CaptureToolbarItem Save = new(CaptureToolbarItemId.Save, CaptureToolbarGroup.Output, "保存", "⇩", "保存图片  S");
    private static readonly CaptureToolbarItem Complete = new(CaptureToolbarItemId.Complete, CaptureToolbarGroup.Output, "完成", "✓", "完成并复制  Enter");

    /// <summary>
    /// This list carries RecognizeText and Scroll but not Pin.
    /// </summary>
    public static IReadOnlyList<CaptureToolbarItem> Capture { get; } =
    [
        Rectangle, Ellipse, Line, Arrow, Pencil, Mosaic, Text, Step, Undo, RecognizeText, Scroll,
        Cancel, More, Save, Complete
    ];

    /// <summary>
    /// Unlike Capture, this list omits the capture-mode buttons and adds Pin between Cancel and
    /// More.
    /// </summary>
    public static IReadOnlyList<CaptureToolbarItem> Editor { get; } =
    [
        Rectangle, Ellipse, Line, Arrow, Pencil, Mosaic, Text, Step, Undo,
        Cancel, Pin, More, Save, Complete
    ];
}
