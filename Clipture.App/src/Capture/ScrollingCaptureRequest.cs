using Clipture.Core.Geometry;

namespace Clipture.App.Capture;

/// <summary>The screen region, in physical pixels, that a scrolling capture extends.</summary>
public sealed record ScrollingCaptureRequest(PixelRect Region);
