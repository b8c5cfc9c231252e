/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace SELREFEN.SE.Util.MapTools
{
    class GeoTools
    {
        public GeoTools()
        {
        }
    }
}
