/*
 * Estimates how far content moved vertically between two equal-sized BGRA frames, such as
 * consecutive captures of a scrolling view. Register reduces both frames to small grayscale
 * samples and scores candidate shifts by comparing the earlier sample, offset by the shift, with
 * the later one. It accepts the lowest score only if it clearly beats zero shift and every distant
 * competitor; with an expected row count it skips the search and scores that count directly. An
 * accepted shift is converted back to frame rows and paired with a seam row from BestSeamRow and a
 * confidence between 0 and 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Clipture.Core.Scrolling;

public static class ScrollingFrameRegistrar
{
    /// <summary>
    /// Caps used by GraySample.Create, so the cost of each score stays bounded whatever the frame
    /// size.
    /// </summary>
    private const int MaximumSampleWidth = 256;
    private const int MaximumSampleHeight = 256;

    public static ScrollingRegistration Register(
        BgraFrame previous,
        BgraFrame next,
        int? expectedRows = null,
        int relaxationLevel = 0)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(next);
        // Mismatched sizes or frames under 48 rows high are reported as Unreliable without
        // sampling.
        if (previous.Width != next.Width || previous.Height != next.Height || previous.Height < 48)
        {
            return new ScrollingRegistration(ScrollingRegistrationKind.Unreliable);
        }

        var original = GraySample.Create(previous);
        var current = GraySample.Create(next);
        // Levels above 2 act as 2; a higher level loosens the absolute score limit and the
        // movement margin below.
        relaxationLevel = Math.Clamp(relaxationLevel, 0, 2);
        var noMovementScore = original.Score(current, 0);
        // A weighted mean difference of at most 1.4 grey levels at zero shift counts as no change;
        // with an expected scroll of more than one row this still reports Moved, passing only the
        // kind.
        if (noMovementScore <= 1.4)
        {
            return new ScrollingRegistration(
                expectedRows is > 1 ? ScrollingRegistrationKind.Moved : ScrollingRegistrationKind.Unchanged);
        }

        const int minimumOriginalRows = 2;
        // Allowed scroll runs from 2 rows to 84% of the frame height, and in sample rows also
        // leaves at least 15% (and 10 rows) of overlap. For a 512x1000 frame sampled to 131x256:
        // at most 840 frame rows, 215 sample rows (the smaller of 218 and round(840*256/1000)), at
        // least 1 sample row.
        var maximumOriginalRows = Math.Max(minimumOriginalRows, previous.Height * 84 / 100);
        var minimumSampleRows = Math.Max(1, original.ToSampleRows(minimumOriginalRows));
        var maximumSampleRows = Math.Min(
            original.Height - Math.Max(10, original.Height * 15 / 100),
            original.ToSampleRows(maximumOriginalRows));
        if (maximumSampleRows < minimumSampleRows)
        {
            return new ScrollingRegistration(ScrollingRegistrationKind.Unreliable);
        }

        // With a caller-supplied estimate the search and both acceptance tests are skipped: the
        // estimate is clamped into the allowed range and returned as Moved, and only the
        // confidence shows how well it aligns.
        if (expectedRows is > 1)
        {
            var expectedOriginalRows = Math.Clamp(expectedRows.Value, minimumOriginalRows, maximumOriginalRows);
            var expectedSampleRows = Math.Clamp(
                original.ToSampleRows(expectedOriginalRows),
                minimumSampleRows,
                maximumSampleRows);
            var expectedScore = original.AlignmentScore(current, expectedSampleRows);
            // Confidence is the improvement over zero shift divided by the zero-shift score
            // (floored at 1); scores of 20 and 5 give 0.75, and a sentinel or
            // worse-than-stationary score clamps to 0.
            var expectedConfidence = double.IsFinite(expectedScore)
                ? Math.Clamp((noMovementScore - expectedScore) / Math.Max(noMovementScore, 1), 0, 1)
                : 0;
            return new ScrollingRegistration(
                ScrollingRegistrationKind.Moved,
                expectedOriginalRows,
                original.BestSeamRow(current, expectedOriginalRows),
                expectedConfidence);
        }

        // Every shift in the allowed sample range is scored, so the cost grows with that range.
        var scores = new List<(int AlignmentRows, double Score)>();
        for (var shift = minimumSampleRows; shift <= maximumSampleRows; shift++)
        {
            scores.Add((shift, original.AlignmentScore(current, shift)));
        }

        if (scores.Count == 0)
        {
            return new ScrollingRegistration(ScrollingRegistrationKind.Unreliable);
        }

        // double.MaxValue marks shifts AlignmentScore could not measure; they are dropped before
        // ranking.
        var ranked = scores
            .Where(candidate => candidate.Score < double.MaxValue)
            .OrderBy(candidate => candidate.Score)
            .ToArray();
        if (ranked.Length == 0)
        {
            return new ScrollingRegistration(ScrollingRegistrationKind.Unreliable);
        }

        var best = ranked[0];
        // Shifts within this radius of the best count as the same solution, so the runner-up must
        // be a different alignment. The radius is the larger of 24 frame rows and 1% of the
        // height, e.g. round(24*256/1000) = 6 sample rows. With no distant candidate, the
        // zero-shift score is used as the runner-up.
        var exclusionRadius = original.ToSampleRows(Math.Max(24, previous.Height / 100));
        var secondScore = ranked
            .Where(candidate => Math.Abs(candidate.AlignmentRows - best.AlignmentRows) > exclusionRadius)
            .Select(candidate => candidate.Score)
            .DefaultIfEmpty(noMovementScore)
            .Min();
        var movementMargin = noMovementScore - best.Score;
        var uniquenessMargin = secondScore - best.Score;
        var alignmentRows = Math.Clamp(original.ToOriginalRows(best.AlignmentRows), minimumOriginalRows, maximumOriginalRows);
        // Thresholds for relaxation levels 0, 1 and 2: best score at most 30, 32 or 34, and
        // improvement over zero shift at least 2.5, 2.1 or 1.7.
        var absoluteScoreLimit = 30 + relaxationLevel * 2;
        var movementMarginMinimum = Math.Max(1.5, 2.5 - relaxationLevel * 0.4);
        var hasConfidentMovement =
            best.Score <= absoluteScoreLimit &&
            movementMargin >= movementMarginMinimum;
        // The runner-up must trail by the larger of 0.8 and 5.5% of the best score, so a best of
        // 20 needs a gap of 1.1.
        var isUniqueSolution = uniquenessMargin >= Math.Max(0.8, best.Score * 0.055);
        if (!hasConfidentMovement || !isUniqueSolution)
        {
            return new ScrollingRegistration(ScrollingRegistrationKind.Unreliable);
        }

        var seamRow = original.BestSeamRow(current, alignmentRows);
        // Clear movement weighs three times as much as uniqueness; each ratio is clamped to 0..1,
        // with its denominator floored at 1.
        var movementConfidence = Math.Clamp(movementMargin / Math.Max(noMovementScore, 1), 0, 1);
        var uniquenessConfidence = Math.Clamp(uniquenessMargin / Math.Max(best.Score, 1), 0, 1);
        return new ScrollingRegistration(
            ScrollingRegistrationKind.Moved,
            alignmentRows,
            seamRow,
            movementConfidence * 0.75 + uniquenessConfidence * 0.25);
    }

    /// <summary>
    /// Zero-shift weighted difference of the two frames' grey samples, in grey levels; differently
    /// sized frames give double.MaxValue.
    /// </summary>
    public static double Difference(BgraFrame first, BgraFrame second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        if (first.Width != second.Width || first.Height != second.Height)
        {
            return double.MaxValue;
        }

        return GraySample.Create(first).Score(GraySample.Create(second), 0);
    }

    /// <summary>
    /// Downscaled single-channel copy of a frame, one byte per pixel in row-major order, keeping
    /// the source height so row counts can be converted between sample and frame scale.
    /// </summary>
    private sealed class GraySample
    {
        public GraySample(int width, int height, int originalHeight, byte[] pixels)
        {
            Width = width;
            Height = height;
            OriginalHeight = originalHeight;
            Pixels = pixels;
        }

        public int Width { get; }
        public int Height { get; }
        public int OriginalHeight { get; }
        public byte[] Pixels { get; }
        /// <summary>
        /// Both conversions round and never return less than 1: with 256 sample rows for 1000 frame
        /// rows, 100 sample rows map to 391 and 391 map back to 100.
        /// </summary>
        public int ToSampleRows(int rows) => Math.Max(1, (int)Math.Round(rows * Height / (double)OriginalHeight));
        public int ToOriginalRows(int rows) => Math.Max(1, (int)Math.Round(rows * OriginalHeight / (double)Height));

        /// <summary>
        /// Compares this sample's rows shifted down by shift with the next sample's rows from the
        /// top, i.e. content assumed to have moved up by shift rows. Returns the texture-weighted
        /// mean absolute grey difference over an interior grid, or double.MaxValue for mismatched
        /// sizes, out-of-range shifts or no usable area.
        /// </summary>
        public double Score(GraySample next, int shift)
        {
            if (Width != next.Width ||
                Height != next.Height ||
                shift < 0 ||
                shift >= Height)
            {
                return double.MaxValue;
            }

            var overlap = Height - shift;
            // The vertical window skips a top band of at least 2 rows, so the row above each pixel
            // exists, and stays 2 rows inside the overlap and within 94% of the height; at shift 0
            // on 256 rows it covers rows 25 to 239.
            var minimumY = Math.Max(2, Math.Min(Height / 10, overlap / 8));
            var maximumY = Math.Min(overlap - 2, Height * 94 / 100);
            if (maximumY <= minimumY)
            {
                return double.MaxValue;
            }

            const int stride = 2;
            // A left margin of 1/18 of the width (at least 2, so x-1 is valid) and a right margin
            // of 1/12 (at least 3) are skipped, and every second row and column is sampled.
            var minimumX = Math.Max(2, Width / 18);
            var maximumX = Math.Max(minimumX + 1, Width - Math.Max(3, Width / 12));
            var weightedDifference = 0.0;
            var weight = 0.0;
            for (var y = minimumY; y < maximumY; y += stride)
            {
                var previousRow = (y + shift) * Width;
                var nextRow = y * Width;
                for (var x = minimumX; x < maximumX; x += stride)
                {
                    var previousIndex = previousRow + x;
                    var nextIndex = nextRow + x;
                    var difference = Math.Abs(Pixels[previousIndex] - next.Pixels[nextIndex]);
                    var localTexture = Math.Abs(Pixels[previousIndex] - Pixels[previousIndex - 1]) +
                                       Math.Abs(Pixels[previousIndex] - Pixels[previousIndex - Width]);
                    // Texture is the earlier sample's gradient to its left and upper neighbours;
                    // weight rises from 0.25 on flat pixels to a cap of 3.25 at gradient 54, and
                    // gradient 36 gives 2.25, so edges dominate.
                    var pixelWeight = 0.25 + Math.Min(3, localTexture / 18.0);
                    weightedDifference += difference * pixelWeight;
                    weight += pixelWeight;
                }
            }

            return weight > 0 ? weightedDifference / weight : double.MaxValue;
        }

        /// <summary>
        /// The usable width is split into seven overlapping bands, flat bands are discarded,
        /// outlying band scores are rejected around the median, and the rest are averaged with a
        /// small penalty for disagreement. Under 24 usable columns, a single band covers them all.
        /// </summary>
        public double AlignmentScore(
            GraySample next,
            int shift)
        {
            if (Width != next.Width ||
                Height != next.Height ||
                shift < 0 ||
                shift >= Height)
            {
                return double.MaxValue;
            }

            var minimumX = Math.Max(2, Width / 18);
            var maximumX = Math.Max(minimumX + 1, Width - Math.Max(3, Width / 12));
            var xRange = maximumX - minimumX;
            if (xRange < 24)
            {
                return AlignmentMeasurement(next, shift, minimumX, maximumX).Score;
            }

            // Bands are 30% of the usable width (at least 18 columns) with evenly spread starts;
            // width 131 gives range 7..121 and 34-column bands starting at 7, 20, 33, 47, 60, 73
            // and 87.
            var windowWidth = Math.Max(18, xRange * 30 / 100);
            var windowSpan = Math.Max(0, xRange - windowWidth);
            var bandScores = new List<(double Score, double Contrast)>(7);
            for (var band = 0; band < 7; band++)
            {
                var start = minimumX + windowSpan * band / 6;
                var end = Math.Min(start + windowWidth, maximumX);
                var measurement = AlignmentMeasurement(next, shift, start, end);
                // Bands whose mean gradient is under 1.2 have too little texture to align and are
                // left out.
                if (double.IsFinite(measurement.Score) && measurement.Contrast >= 1.2)
                {
                    bandScores.Add(measurement);
                }
            }

            if (bandScores.Count < 2)
            {
                return double.MaxValue;
            }

            // Scores above the median plus the larger of 4 and 35% are rejected, and at least two
            // must remain; bands 5, 6, 7 and 30 give median 7, cutoff 11, and 6 + 2*0.12 = 6.24.
            var ordered = bandScores.Select(item => item.Score).Order().ToArray();
            var median = ordered[ordered.Length / 2];
            var threshold = median + Math.Max(4, median * 0.35);
            var accepted = ordered.Where(score => score <= threshold).ToArray();
            if (accepted.Length < 2)
            {
                return double.MaxValue;
            }

            var average = accepted.Average();
            var spread = accepted[^1] - accepted[0];
            return average + spread * 0.12;
        }

        /// <summary>
        /// Same weighted difference as Score, limited to columns minimumX..maximumX, and also
        /// returns the mean gradient as contrast; fewer than 4 columns or no rows give
        /// double.MaxValue with contrast 0.
        /// </summary>
        private (double Score, double Contrast) AlignmentMeasurement(
            GraySample next,
            int shift,
            int minimumX,
            int maximumX)
        {
            var overlap = Height - shift;
            var minimumY = Math.Max(2, Math.Min(Height / 10, overlap / 8));
            var maximumY = Math.Min(overlap - 2, Height * 94 / 100);
            if (maximumY <= minimumY || maximumX - minimumX < 4)
            {
                return (double.MaxValue, 0);
            }

            const int stride = 2;
            var weightedDifference = 0.0;
            var weight = 0.0;
            var contrast = 0.0;
            var count = 0;
            for (var y = minimumY; y < maximumY; y += stride)
            {
                var previousRow = (y + shift) * Width;
                var nextRow = y * Width;
                for (var x = minimumX; x < maximumX; x += stride)
                {
                    var previousIndex = previousRow + x;
                    var nextIndex = nextRow + x;
                    var difference = Math.Abs(Pixels[previousIndex] - next.Pixels[nextIndex]);
                    var localTexture = Math.Abs(Pixels[previousIndex] - Pixels[previousIndex - 1]) +
                                       Math.Abs(Pixels[previousIndex] - Pixels[previousIndex - Width]);
                    var pixelWeight = 0.25 + Math.Min(3, localTexture / 18.0);
                    weightedDifference += difference * pixelWeight;
                    weight += pixelWeight;
                    contrast += localTexture;
                    count++;
                }
            }

            if (weight <= 0 || count <= 0)
            {
                return (double.MaxValue, 0);
            }

            return (weightedDifference / weight, contrast / count);
        }

        /// <summary>
        /// Chooses a row of the next frame, inside the region both frames share after a scroll of
        /// originalRows, where they agree best and the next frame is flattest, and returns it in
        /// frame rows. Only rows from a third of the overlap to near its end are tried, with later
        /// rows slightly favoured.
        /// </summary>
        public int BestSeamRow(
            GraySample next,
            int originalRows)
        {
            // Without comparable samples, or with under 10 overlapping sample rows, the seam is
            // the frame height minus the scroll, at least 1.
            if (Width != next.Width || Height != next.Height)
            {
                return Math.Max(1, OriginalHeight - originalRows);
            }

            var sampleRows = Math.Clamp(ToSampleRows(originalRows), 1, Height - 2);
            var alignmentShift = Height - sampleRows;
            var minimumOriginalWindow = Math.Max(1, OriginalHeight - originalRows);
            if (alignmentShift < 10)
            {
                return minimumOriginalWindow;
            }

            var minimumX = Math.Max(2, Width / 18);
            var maximumX = Math.Max(minimumX + 1, Width - Math.Max(3, Width / 12));
            // Candidate range: 256 sample rows and a 100-row scroll leave 156 overlapping rows, so
            // windows 52 through 143 are tried.
            var minimumWindow = Math.Max(3, alignmentShift / 3);
            var maximumWindow = Math.Max(
                minimumWindow,
                alignmentShift - Math.Max(4, alignmentShift / 12));
            var bestWindow = maximumWindow;
            var bestScore = double.MaxValue;
            for (var window = minimumWindow; window <= maximumWindow; window++)
            {
                long difference = 0;
                long boundaryContrast = 0;
                var count = 0;
                // Each candidate is scored on its own row and its neighbours, starting at row 1 or
                // below so the upper neighbour exists.
                for (var row = Math.Max(1, window - 1);
                     row <= Math.Min(alignmentShift - 2, window + 1);
                     row++)
                {
                    var previousRow = (row + sampleRows) * Width;
                    var nextRow = row * Width;
                    for (var x = minimumX; x < maximumX; x += 2)
                    {
                        var previousIndex = previousRow + x;
                        var nextIndex = nextRow + x;
                        difference += Math.Abs(Pixels[previousIndex] - next.Pixels[nextIndex]);
                        // Boundary contrast is the next frame's vertical and horizontal gradient,
                        // so seams through flat areas score lower.
                        boundaryContrast += Math.Abs(next.Pixels[nextIndex] - next.Pixels[nextIndex - Width]);
                        boundaryContrast += Math.Abs(next.Pixels[nextIndex] - next.Pixels[nextIndex - 1]);
                        count++;
                    }
                }

                if (count == 0)
                {
                    continue;
                }

                var meanDifference = difference / (double)count;
                var meanBoundaryContrast = boundaryContrast / (double)count;
                // A penalty of 0.004 per row before the last candidate breaks near-ties toward
                // later rows.
                var stationaryPenalty = maximumWindow - window;
                var composite =
                    meanDifference +
                    meanBoundaryContrast * 0.16 +
                    stationaryPenalty * 0.004;
                if (composite < bestScore)
                {
                    bestScore = composite;
                    bestWindow = window;
                }
            }

            // Mapped back to frame rows and kept between 1 and the frame height minus the scroll,
            // e.g. at most 609 for a 391-row scroll of a 1000-row frame.
            return Math.Clamp(ToOriginalRows(bestWindow), 1, minimumOriginalWindow);
        }

        /// <summary>
        /// Nearest-neighbour downscale to fit 256x256 with the aspect ratio kept, never enlarging
        /// except to reach 24 pixels per side; rows are addressed through Stride and pixels as
        /// 4-byte BGRA.
        /// </summary>
        public static GraySample Create(BgraFrame frame)
        {
            var scale = Math.Min(1, Math.Min(MaximumSampleWidth / (double)frame.Width, MaximumSampleHeight / (double)frame.Height));
            var width = Math.Max(24, (int)Math.Round(frame.Width * scale));
            var height = Math.Max(24, (int)Math.Round(frame.Height * scale));
            var pixels = new byte[checked(width * height)];
            for (var y = 0; y < height; y++)
            {
                var sourceY = Math.Min(frame.Height - 1, y * frame.Height / height) * frame.Stride;
                var targetRow = y * width;
                for (var x = 0; x < width; x++)
                {
                    var sourceX = Math.Min(frame.Width - 1, x * frame.Width / width);
                    var sourceIndex = sourceY + sourceX * 4;
                    var blue = frame.Pixels[sourceIndex];
                    var green = frame.Pixels[sourceIndex + 1];
                    var red = frame.Pixels[sourceIndex + 2];
                    // The integer weights 77, 150 and 29 sum to 256, so shifting right by 8 keeps
                    // white at 255.
                    pixels[targetRow + x] = (byte)((red * 77 + green * 150 + blue * 29) >> 8);
                }
            }

            return new GraySample(width, height, frame.Height, pixels);
        }
    }
}
