/*
 * Generic page holding a list of items and a nullable next cursor.
 */
namespace BelvaRen;

internal sealed record Page<T>(List<T> Items, string? NextCursor);
