/*
 * Describes a rectangular map region by its corners, its center, its horizontal distance and its
 * aspect ratio.
 */
namespace SELREFEN.SE.Util.MapTools.Cuts
{
    public interface IMapCut
    {
        MapPoint LowerLeft { get; }

        MapPoint UpperRight { get; }

        MapPoint CenterPoint { get; }

        double HorizontalDistance { get; }

        double AspectRatio { get; }
    }
}
