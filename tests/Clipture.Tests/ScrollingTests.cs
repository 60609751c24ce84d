using Clipture.Core.Scrolling;

namespace Clipture.Tests;

public class ScrollingTests
{
    private const int Width = 160;
    private const int Height = 200;

    /// <summary>A page of noise, so that every offset of it looks different.</summary>
    private static BgraFrame Page(int height)
    {
        // The fixed seed makes every Page call produce the same rows, so crops at different
        // offsets overlap exactly.
        var random = new Random(7);
        var pixels = new byte[Width * height * 4];
        for (var index = 0; index < pixels.Length; index += 4)
        {
            var gray = (byte)random.Next(256);
            pixels[index] = gray;
            pixels[index + 1] = (byte)(255 - gray);
            pixels[index + 2] = gray;
            pixels[index + 3] = 255;
        }
        return new BgraFrame(Width, height, pixels);
    }

    [Fact]
    public void FramesMovedUpAreRegisteredAndStitchedBackIntoTheSource()
    {
        var page = Page(400);
        // The frames start at rows 0, 40 and 110, so the steps are 40 rows and then 70.
        var first = page.CropRows(0, Height);
        var second = page.CropRows(40, Height);
        var third = page.CropRows(110, Height);

        var moved = ScrollingFrameRegistrar.Register(first, second);
        var builder = new ScrollingCompositeBuilder(first);
        Assert.Equal(ScrollingRegistrationKind.Moved, moved.Kind);
        Assert.Equal(40, moved.AddedRows);
        Assert.True(builder.Append(second, moved.AddedRows, moved.SeamRow));
        var next = ScrollingFrameRegistrar.Register(second, third, expectedRows: 70);
        Assert.Equal(70, next.AddedRows);
        // The scrolling window searches again when an estimate's confidence is under one half.
        Assert.True(next.Confidence >= 0.5);
        // An estimate 15 rows off the real 70 drops confidence below one half.
        Assert.True(ScrollingFrameRegistrar.Register(second, third, expectedRows: 85).Confidence < 0.5);
        Assert.True(builder.Append(third, next.AddedRows, next.SeamRow));

        // The stitched height is 200 + 40 + 70 = 310, which is exactly the page's first 310 rows.
        Assert.Equal(page.CropRows(0, 310).Pixels, builder.Build().Pixels);
    }

    [Fact]
    public void IdenticalFramesAreUnchangedUnlessMovementWasExpected()
    {
        var frame = Page(Height);

        Assert.Equal(ScrollingRegistrationKind.Unchanged, ScrollingFrameRegistrar.Register(frame, frame).Kind);
        // When movement is expected, identical frames give a Moved result with every other value
        // at its default.
        Assert.Equal(new ScrollingRegistration(ScrollingRegistrationKind.Moved), ScrollingFrameRegistrar.Register(frame, frame, expectedRows: 30));
        // A frame one row shorter cannot be matched and is reported as Unreliable.
        Assert.Equal(ScrollingRegistrationKind.Unreliable, ScrollingFrameRegistrar.Register(frame, Page(Height - 1)).Kind);
    }

    [Fact]
    public void BuilderRefusesFramesPastItsCapacityAndKeepsWhatItHas()
    {
        var builder = new ScrollingCompositeBuilder(new BgraFrame(1, 119_950, new byte[119_950 * 4]));
        var frame = new BgraFrame(1, 100, new byte[400]);

        // 119,950 + 20 = 119,970 fits. Adding 40 more would reach 120,010, so that frame is
        // refused and the height stays as it was.
        Assert.True(builder.Append(frame, 20));
        Assert.False(builder.Append(frame, 40));
        Assert.True(builder.IsAtCapacity);
        Assert.Equal(119_970, builder.TotalHeight);
        // Once at capacity, even one more row is refused. A frame of a different width is refused
        // as well.
        Assert.False(builder.Append(new BgraFrame(2, 100, new byte[800]), 20));
        Assert.False(builder.Append(frame, 1));
    }

    [Fact]
    public void PreviewNeverEnlargesAndKeepsTheAspect()
    {
        var builder = new ScrollingCompositeBuilder(Page(400));

        // 160x400 fitted into 80x1000 scales by one half to 80x200. A 1000x1000 box would enlarge
        // it, so the preview stays 160x400.
        var preview = builder.BuildPreview(80, 1000);

        Assert.Equal((80, 200), (preview.Width, preview.Height));
        Assert.Equal((Width, 400), (builder.BuildPreview(1000, 1000).Width, builder.BuildPreview(1000, 1000).Height));
    }

    [Fact]
    public void NextPercentStopsAtTheEndAndAlwaysAdvancesAtLeastHalfAPercent()
    {
        Assert.Null(ScrollingPositionMath.NextPercent(99.8, 20));
        // One row of a 3200-row range is about 0.03 percent, which is raised to the half-percent
        // minimum.
        Assert.Equal(10.5, ScrollingPositionMath.NextPercent(10, 20, 800, 1));
        // 99 + 25 would pass the end, so the result is capped at 100.
        Assert.Equal(100, ScrollingPositionMath.NextPercent(99, 20, 800, 800));
        // 800 rows of a 3200-row range is 25 percent.
        Assert.Equal(35, ScrollingPositionMath.NextPercent(10, 20, 800, 800));
        Assert.Null(ScrollingPositionMath.NextPercent(10, 100));
    }

    [Fact]
    public void EstimatedRowsNeedForwardMovementAndStayInsideTheView()
    {
        // From 10 to 20 percent of a 3200-row range is 320 rows. A move of 0.02 percent comes out
        // as 2 rows, and 100 percent is held at 798 inside the 800-row view.
        Assert.Equal(320, ScrollingPositionMath.EstimateMovedRows(10, 20, 20, 800));
        Assert.Null(ScrollingPositionMath.EstimateMovedRows(10, 10.005, 20, 800));
        Assert.Equal(2, ScrollingPositionMath.EstimateMovedRows(10, 10.02, 20, 800));
        Assert.Equal(798, ScrollingPositionMath.EstimateMovedRows(0, 100, 20, 800));
    }
}
