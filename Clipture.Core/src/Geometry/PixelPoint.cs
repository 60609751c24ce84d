/*
 * Immutable integer pixel coordinate with value equality from the record struct.
 */
namespace Clipture.Core.Geometry;

public readonly record struct PixelPoint(int X, int Y);
