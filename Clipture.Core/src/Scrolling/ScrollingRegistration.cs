/*
 * Immutable result value pairing a registration kind with row counts and a confidence, all zero by
 * default.
 */
namespace Clipture.Core.Scrolling;

public readonly record struct ScrollingRegistration(
    ScrollingRegistrationKind Kind,
    int AddedRows = 0,
    int SeamRow = 0,
    double Confidence = 0);

public enum ScrollingRegistrationKind
{
    Unchanged,
    Moved,
    Unreliable
}
