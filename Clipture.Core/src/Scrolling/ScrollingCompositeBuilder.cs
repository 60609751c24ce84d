/*
 * Stitches overlapping scroll captures into one tall image by keeping a list of row bands whose
 * heights always sum to TotalHeight. Each Append first trims the rows the new frame overlaps from
 * the tail of that list, then adds the frame's rows from the seam down. Build joins the bands'
 * bytes into one frame, while BuildPreview samples them directly without joining. The first frame
 * fixes Width for every later frame.
 */
namespace Clipture.Core.Scrolling;

public sealed class ScrollingCompositeBuilder
{
    /// <summary>
    /// Appends that would pass either limit are refused and set IsAtCapacity, with the composite
    /// left as it was.
    /// </summary>
    private const int MaximumHeight = 120_000;
    private const long MaximumPixels = 64_000_000;
    private readonly List<BgraFrame> segments;

    public ScrollingCompositeBuilder(BgraFrame firstFrame)
    {
        ArgumentNullException.ThrowIfNull(firstFrame);
        Width = firstFrame.Width;
        TotalHeight = firstFrame.Height;
        segments = [firstFrame];
    }

    public int Width { get; }
    public int TotalHeight { get; private set; }
    public bool IsAtCapacity { get; private set; }

    /// <summary>
    /// The default seam gives no overlap, so only the frame's last addedRows rows are appended;
    /// e.g. height 100, addedRows 30 appends rows 70 to 99.
    /// </summary>
    public bool Append(BgraFrame frame, int addedRows) =>
        Append(frame, addedRows, frame.Height - addedRows);

    public bool Append(BgraFrame frame, int addedRows, int seamRow)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Only frames of the same width are accepted, with addedRows between 2 and Height − 1;
        // anything else is refused without changing state.
        if (frame.Width != Width || addedRows <= 1 || addedRows >= frame.Height) return false;
        var previousRows = frame.Height - addedRows;
        // Frame rows from the seam to previousRows − 1 replace the composite's last rows; e.g.
        // height 100, addedRows 30, seam 60 gives 70 previous rows and 10 overlapped rows, and
        // appends 40 rows, a net gain of 30.
        var safeSeamRow = Math.Clamp(seamRow, 1, previousRows);
        var overlappedRows = previousRows - safeSeamRow;
        var newSourceTop = frame.Height - safeSeamRow;
        var nextHeight = checked(TotalHeight + addedRows);
        // The long cast keeps the Width × height product from overflowing int before it is
        // compared.
        if (nextHeight > MaximumHeight || (long)Width * nextHeight > MaximumPixels)
        {
            IsAtCapacity = true;
            return false;
        }

        if (!RemoveTailRows(overlappedRows)) return false;
        segments.Add(frame.CropRows(safeSeamRow, newSourceTop));
        TotalHeight = nextHeight;
        return true;
    }

    /// <summary>
    /// Works backward from the last band, dropping whole bands or keeping only the top part of the
    /// last one, and returns false when fewer rows exist than requested.
    /// </summary>
    private bool RemoveTailRows(int rowsToRemove)
    {
        while (rowsToRemove > 0 && segments.Count > 0)
        {
            var last = segments.Count - 1;
            var segment = segments[last];
            if (rowsToRemove >= segment.Height)
            {
                rowsToRemove -= segment.Height;
                segments.RemoveAt(last);
            }
            else
            {
                segments[last] = segment.CropRows(0, segment.Height - rowsToRemove);
                rowsToRemove = 0;
            }
        }
        return rowsToRemove == 0;
    }

    public BgraFrame Build()
    {
        var pixels = new byte[checked(Width * TotalHeight * 4)];
        var offset = 0;
        foreach (var segment in segments)
        {
            // All bands share Width, so their byte arrays lie end to end in the same order as the
            // rows.
            Buffer.BlockCopy(segment.Pixels, 0, pixels, offset, segment.Pixels.Length);
            offset += segment.Pixels.Length;
        }
        return new BgraFrame(Width, TotalHeight, pixels);
    }

    /// <summary>Creates a downscaled preview within the given bounds without building the full composite.</summary>
    public BgraFrame BuildPreview(int maximumWidth, int maximumHeight)
    {
        if (maximumWidth <= 0) throw new ArgumentOutOfRangeException(nameof(maximumWidth));
        if (maximumHeight <= 0) throw new ArgumentOutOfRangeException(nameof(maximumHeight));

        // Capping the scale at 1 means the preview never upscales; e.g. 1000×50000 within 400×800
        // gives a scale of 0.016 and a 16×800 preview.
        var scale = Math.Min(
            1d,
            Math.Min((double)maximumWidth / Width, (double)maximumHeight / TotalHeight));
        var previewWidth = Math.Max(1, (int)Math.Round(Width * scale));
        var previewHeight = Math.Max(1, (int)Math.Round(TotalHeight * scale));
        var pixels = new byte[checked(previewWidth * previewHeight * 4)];

        // A running sum of band heights gives each band's first row in the composite.
        var segmentTops = new int[segments.Count];
        var composedTop = 0;
        for (var index = 0; index < segments.Count; index++)
        {
            segmentTops[index] = composedTop;
            composedTop += segments[index].Height;
        }

        var segmentIndex = 0;
        for (var y = 0; y < previewHeight; y++)
        {
            var sourceY = Math.Min(TotalHeight - 1, y * TotalHeight / previewHeight);
            // sourceY never decreases as y grows, so the band index only moves forward across the
            // whole loop.
            while (segmentIndex + 1 < segments.Count && sourceY >= segmentTops[segmentIndex + 1])
                segmentIndex++;
            var segment = segments[segmentIndex];
            var localY = sourceY - segmentTops[segmentIndex];
            for (var x = 0; x < previewWidth; x++)
            {
                // Nearest-neighbour column mapping; Math.Min keeps the index inside the row.
                var sourceX = Math.Min(Width - 1, x * Width / previewWidth);
                var sourceOffset = localY * segment.Stride + sourceX * 4;
                var destinationOffset = (y * previewWidth + x) * 4;
                pixels[destinationOffset] = segment.Pixels[sourceOffset];
                pixels[destinationOffset + 1] = segment.Pixels[sourceOffset + 1];
                pixels[destinationOffset + 2] = segment.Pixels[sourceOffset + 2];
                pixels[destinationOffset + 3] = segment.Pixels[sourceOffset + 3];
            }
        }
        return new BgraFrame(previewWidth, previewHeight, pixels);
    }
}
