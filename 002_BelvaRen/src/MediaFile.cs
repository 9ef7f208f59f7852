/*
 * File record; an image needs post or chat kind and positive dimensions.
 */
namespace BelvaRen;

internal sealed record MediaFile(
    string Id,
    string Name,
    string Kind,
    long Size,
    int Width = 0,
    int Height = 0)
{
    public bool IsImage => (Kind == "post" || Kind == "chat") && Width > 0 && Height > 0;
}
