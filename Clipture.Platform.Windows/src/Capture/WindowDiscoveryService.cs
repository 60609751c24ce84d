/*
 * Lists visible top-level windows of other processes as capture candidates and attaches each
 * nearby transient surface to the main window it most likely belongs to. Enumerate walks windows
 * with EnumWindows, which reports them top to bottom, and filters each one through TryReadWindow.
 * Titled, non-tool windows of at least 80x48 become primaries, and leftover tool, popup or
 * untitled windows are handed to BestPrimaryWindow. That method weighs explicit ownership,
 * same-process proximity and an overlap-and-distance score. Process names are fetched once per
 * process id through a cache that lives for one Enumerate call.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Clipture.Core.Capture;
using Clipture.Core.Geometry;
using Clipture.Platform.Windows.Interop;

namespace Clipture.Platform.Windows.Capture;

public sealed class WindowDiscoveryService
{
    /// <summary>
    /// Captured once so that the application's own windows are never offered as candidates.
    /// </summary>
    private readonly uint ownProcessId = (uint)System.Environment.ProcessId;

    public IReadOnlyList<WindowCandidate> Enumerate(PixelRect desktopBounds)
    {
        var rawWindows = new List<RawWindow>();
        // Every enumerated window takes a slot, including rejected ones, so 0 is the topmost
        // window and larger values lie further down the stack.
        var zOrder = 0;

        NativeMethods.EnumWindows((window, _) =>
        {
            var currentZ = zOrder++;
            if (!TryReadWindow(window, desktopBounds, out var bounds, out var processId))
            {
                return true;
            }

            var length = NativeMethods.GetWindowTextLength(window);
            // The extra character leaves room for the terminating null, and Math.Max keeps the
            // capacity at least 1.
            var title = new StringBuilder(Math.Max(1, length + 1));
            _ = NativeMethods.GetWindowText(window, title, title.Capacity);
            var text = title.ToString().Trim();

            var exStyle = NativeMethods.GetWindowLongPtr(window, NativeMethods.GwlExStyle).ToInt64();
            var style = NativeMethods.GetWindowLongPtr(window, NativeMethods.GwlStyle).ToInt64();
            var isToolWindow = (exStyle & NativeMethods.WsExToolWindow) != 0;
            var isPopupWindow = (style & NativeMethods.WsPopup) != 0;
            rawWindows.Add(new RawWindow(window, processId, text, bounds, currentZ, isToolWindow, isPopupWindow));
            return true;
        }, IntPtr.Zero);

        var processNames = new Dictionary<uint, string>();
        // Titled windows that are too small are neither primaries nor surfaces; for example, a
        // 300x40 titled window fails the 48-pixel height test and is dropped entirely.
        var primaryWindows = rawWindows
            .Where(window => !window.IsToolWindow && window.Title.Length > 0 && window.Bounds.Width >= 80 && window.Bounds.Height >= 48)
            .Select(window => new WindowCandidate(
                window.Handle,
                window.Title,
                ProcessName(window.ProcessId, processNames),
                window.Bounds,
                window.ZOrder))
            .ToArray();

        // With no primaries no surface could find an owner, so the grouping pass is skipped.
        if (primaryWindows.Length == 0)
        {
            return primaryWindows;
        }

        var primaryHandles = primaryWindows.Select(window => window.Handle).ToHashSet();
        var transientGroups = new Dictionary<nint, List<PixelRect>>();
        // WindowCandidate carries no process id, so this map supplies it to BestPrimaryWindow for
        // its same-process test.
        var primaryProcessIds = rawWindows
            .Where(window => primaryHandles.Contains(window.Handle))
            .ToDictionary(window => window.Handle, window => window.ProcessId);

        foreach (var surface in rawWindows.Where(window => !primaryHandles.Contains(window.Handle) && (window.IsToolWindow || window.IsPopupWindow || window.Title.Length == 0)))
        {
            var owner = BestPrimaryWindow(surface, primaryWindows, primaryProcessIds);
            if (owner is null)
            {
                continue;
            }

            if (!transientGroups.TryGetValue(owner.Handle, out var surfaces))
            {
                surfaces = [];
                transientGroups[owner.Handle] = surfaces;
            }
            // Surfaces with identical bounds are recorded once per owner.
            if (!surfaces.Contains(surface.Bounds))
            {
                surfaces.Add(surface.Bounds);
            }
        }

        // Only primaries that gained surfaces are copied with the with-expression; the rest pass
        // through unchanged.
        return primaryWindows
            .Select(window => transientGroups.TryGetValue(window.Handle, out var surfaces)
                ? window with { TransientSurfaces = surfaces }
                : window)
            .ToArray();
    }

    private bool TryReadWindow(nint window, PixelRect desktopBounds, out PixelRect bounds, out uint processId)
    {
        bounds = default;
        _ = NativeMethods.GetWindowThreadProcessId(window, out processId);
        if (processId == ownProcessId || !NativeMethods.IsWindowVisible(window))
        {
            return false;
        }

        // The cloaked flag is only trusted when the DWM call succeeds (returns 0); on failure the
        // window is not treated as cloaked.
        if (NativeMethods.DwmGetWindowAttribute(window, NativeMethods.DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
        {
            return false;
        }

        // DWM extended frame bounds are preferred; GetWindowRect is the fallback, and the window
        // is rejected only when both calls fail.
        if (NativeMethods.DwmGetWindowAttribute(
                window,
                NativeMethods.DwmwaExtendedFrameBounds,
                out NativeMethods.NativeRect nativeBounds,
                Marshal.SizeOf<NativeMethods.NativeRect>()) != 0 &&
            !NativeMethods.GetWindowRect(window, out nativeBounds))
        {
            return false;
        }

        // Edges become width and height, for example Left 100 and Right 400 give width 300, and
        // the rect is then clipped to the desktop.
        bounds = new PixelRect(
            nativeBounds.Left,
            nativeBounds.Top,
            nativeBounds.Right - nativeBounds.Left,
            nativeBounds.Bottom - nativeBounds.Top).Clamp(desktopBounds);
        // This rejects slivers and windows that lie almost entirely outside the desktop once
        // clipped.
        return bounds.Width > 8 && bounds.Height > 8;
    }

    /// <summary>
    /// Pixel margin by which a primary's bounds are grown when deciding whether a surface is close
    /// enough to belong to it.
    /// </summary>
    private const int TransientAssociationDistance = 180;

    private static WindowCandidate? BestPrimaryWindow(
        RawWindow surface,
        IReadOnlyList<WindowCandidate> primaryWindows,
        IReadOnlyDictionary<nint, uint> primaryProcessIds)
    {
        WindowCandidate? best = null;
        var bestScore = double.NegativeInfinity;
        foreach (var primary in primaryWindows)
        {
            // A candidate owner must be a different window in the same process whose grown bounds
            // intersect the surface.
            if (primary.Handle == surface.Handle ||
                !primaryProcessIds.TryGetValue(primary.Handle, out var primaryProcessId) ||
                primaryProcessId != surface.ProcessId ||
                !IsNear(surface.Bounds, primary.Bounds))
            {
                continue;
            }

            // Explicit ownership is authoritative. For same-process secondary
            // windows, a smaller Z value means that window is already above.
            var ownershipBonus = IsOwnedBy(surface.Handle, primary.Handle) ? 10_000_000d : 0d;
            // Without ownership, a surface enumerated later than the primary, and therefore below
            // it, cannot belong to it.
            if (ownershipBonus == 0 && surface.ZOrder > primary.ZOrder)
            {
                continue;
            }

            // The 10,000,000 ownership bonus outweighs the 1,000,000 containment bonus in
            // AssociationScore, so an owned match wins over geometry for primaries of ordinary
            // size.
            var score = ownershipBonus + AssociationScore(surface.Bounds, primary.Bounds);
            if (score > bestScore)
            {
                best = primary;
                bestScore = score;
            }
        }
        return best;
    }

    private static bool IsOwnedBy(nint surface, nint primary)
    {
        const uint gaRootOwner = 3;
        const uint gwOwner = 4;
        // The root owner is checked first; the owner chain walk below catches owners that are not
        // the root.
        if (NativeMethods.GetAncestor(surface, gaRootOwner) == primary)
        {
            return true;
        }

        var current = NativeMethods.GetWindow(surface, gwOwner);
        // The walk stops after 12 hops or at a window with no owner.
        for (var depth = 0; current != IntPtr.Zero && depth < 12; depth++)
        {
            if (current == primary)
            {
                return true;
            }
            current = NativeMethods.GetWindow(current, gwOwner);
        }
        return false;
    }

    private static bool IsNear(PixelRect surface, PixelRect primary)
    {
        // Grows the primary by 180 pixels on each side before the intersection test.
        var associationBounds = WindowCaptureGeometry.Inflate(primary, TransientAssociationDistance);
        return Intersects(surface, associationBounds);
    }

    private static double AssociationScore(PixelRect surface, PixelRect primary)
    {
        var overlap = IntersectionArea(surface, primary);
        var surfaceCenterX = surface.Left + surface.Width / 2d;
        var surfaceCenterY = surface.Top + surface.Height / 2d;
        var contains = surfaceCenterX >= primary.Left &&
            surfaceCenterX <= primary.Right &&
            surfaceCenterY >= primary.Top &&
            surfaceCenterY <= primary.Bottom
            ? 1_000_000d
            : 0d;
        var centerOffsetX = primary.Left + primary.Width / 2d - surfaceCenterX;
        var centerOffsetY = primary.Top + primary.Height / 2d - surfaceCenterY;
        // Example: a 100x100 surface at (0,0) and a 200x200 primary at (0,0) give center (50,50)
        // inside the primary, so 1,000,000, plus overlap 10,000, minus the center distance to
        // (100,100) of about 70.7, for roughly 1,009,929.3.
        return contains + overlap - Math.Sqrt(centerOffsetX * centerOffsetX + centerOffsetY * centerOffsetY);
    }

    private static long IntersectionArea(PixelRect first, PixelRect second)
    {
        var width = Math.Max(0, Math.Min(first.Right, second.Right) - Math.Max(first.Left, second.Left));
        var height = Math.Max(0, Math.Min(first.Bottom, second.Bottom) - Math.Max(first.Top, second.Top));
        // The product is taken in long so that large rectangles cannot overflow int.
        return (long)width * height;
    }

    private static bool Intersects(PixelRect first, PixelRect second)
    {
        // Strict comparisons mean rectangles that only share an edge do not intersect.
        return first.Left < second.Right && first.Right > second.Left &&
            first.Top < second.Bottom && first.Bottom > second.Top;
    }

    private static string ProcessName(uint processId, IDictionary<uint, string> cache)
    {
        if (cache.TryGetValue(processId, out var name))
        {
            return name;
        }

        try
        {
            name = Process.GetProcessById((int)processId).ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Failed lookups are cached as an empty name so the same process is not queried again
            // during this enumeration.
            name = string.Empty;
        }

        cache[processId] = name;
        return name;
    }

    /// <summary>
    /// Per-window data gathered during enumeration, including the process id and style flags that
    /// WindowCandidate does not carry.
    /// </summary>
    private sealed record RawWindow(
        nint Handle,
        uint ProcessId,
        string Title,
        PixelRect Bounds,
        int ZOrder,
        bool IsToolWindow,
        bool IsPopupWindow);
}
