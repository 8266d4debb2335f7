/*
 * Holds a search match's timeline position and its index among matches.
 */
namespace Telranex.App;

internal readonly record struct TimelineSearchHit(long Time, int MatchIndex);
