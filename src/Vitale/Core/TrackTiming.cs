/*
 * An immutable record holding a single start offset in seconds.
 */
namespace Vitale.Core;

internal sealed record TrackTiming(double StartSeconds);
