/*
 * Bit flags choosing which ribbon layers are drawn; All sets every one.
 */
namespace GarreRa.DesignPreviews.VerdictNext;

[Flags]
internal enum RibbonLayers
{
    Fill = 1,
    Chrome = 2,
    Marker = 4,
    Content = 8,
    All = Fill | Chrome | Marker | Content,
}
