/*
 * Pairs a timeline position with the chapter title found there.
 */
namespace Telranex.App;

internal readonly record struct TimelineChapter(long Time, string Title);
