/*
 * Declares an internal class that has only an empty constructor and no state.
 */
namespace SELREFEN.SE.Util.MapTools
{
    internal class GeoTools
    {
        public GeoTools()
        {
        }
    }
}
