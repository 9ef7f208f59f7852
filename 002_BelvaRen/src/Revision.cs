/*
 * Immutable record of three long counters: Global, Personal and VisibleFrom.
 */
namespace BelvaRen;

internal sealed record Revision(
    long Global,
    long Personal,
    long VisibleFrom);
