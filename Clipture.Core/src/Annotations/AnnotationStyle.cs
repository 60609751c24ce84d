/*
 * Groups the drawing settings for a layer: stroke color, line width, font size and mosaic block
 * size, with Default in SystemRed.
 */
namespace Clipture.Core.Annotations;

/// <summary>
/// MosaicBlockSize：马赛克像素化块边长（像素）；值越大马赛克越粗、底图细节越不可辨认。
/// </summary>
public sealed record AnnotationStyle(
    RgbaColor StrokeColor,
    double LineWidth = 4,
    double FontSize = 24,
    double MosaicBlockSize = 12)
{
    public static AnnotationStyle Default { get; } = new(RgbaColor.SystemRed);
}

public readonly record struct RgbaColor(byte Red, byte Green, byte Blue, byte Alpha)
{
    public static RgbaColor SystemRed { get; } = new(255, 59, 48, 255);
}
