/*
 * Converts between geographic points in degrees and pixel points using a Mercator projection. The
 * projection is centred on the longitude of a natural origin and scaled by k0, the cosine of that
 * origin's latitude. m_params holds four values: the X scale, the Y scale, the X offset and the Y
 * offset. MapToPixel multiplies by the scales and then subtracts the offsets, and PixelToMap
 * undoes both steps in the opposite order.
 */
namespace SELREFEN.SE.Util.MapTools
{
    using System;

    public class MercatorMapTranslation : MapTranslation
    {
        private double lam0;
        private double k0;

        /// <summary>
        /// Uses the earth radius as both scales, so projected values are in metres at the origin's
        /// latitude. The offsets are left as the base class set them.
        /// </summary>
        public MercatorMapTranslation(MapPoint mapNaturalOrigin)
            : base(null, null, null, null)
        {
            k0 = Math.Cos(mapNaturalOrigin.Latitude * DEGREES_TO_RADIANS);
            lam0 = mapNaturalOrigin.Longitude * DEGREES_TO_RADIANS;

            m_params[0] = EARTH_RADIUS_METERS;
            m_params[1] = EARTH_RADIUS_METERS;
        }

        public MercatorMapTranslation(
            MapPoint mapLowerLeft,
            MapPoint mapUpperRight,
            MapPoint mapNaturalOrigin,
            PixelPoint pixelLowerLeft,
            PixelPoint pixelUpperRight)
            : base(mapLowerLeft, mapUpperRight, pixelLowerLeft, pixelUpperRight)
        {
            k0 = Math.Cos(mapNaturalOrigin.Latitude * DEGREES_TO_RADIANS);
            lam0 = mapNaturalOrigin.Longitude * DEGREES_TO_RADIANS;

            // Pixels per radian of k0-scaled longitude, e.g. with k0 = 1, 1000 px over 10 degrees gives about 5730.
            m_params[0] = (pixelUpperRight.X - pixelLowerLeft.X) / ((mapUpperRight.Longitude - mapLowerLeft.Longitude) * DEGREES_TO_RADIANS * k0);
            // Y shares the X scale, so shapes are not stretched, and pixel Y rises with latitude
            // whenever pixel X rises with longitude.
            m_params[1] = m_params[0];
            // The offsets are zeroed first so that the next MapToPixel call returns the raw
            // projected lower-left corner. Subtracting pixelLowerLeft from it then gives offsets
            // that make MapToPixel(mapLowerLeft) land exactly on pixelLowerLeft.
            m_params[2] = m_params[3] = 0;

            PixelPoint ll = MapToPixel(mapLowerLeft) - pixelLowerLeft;

            m_params[2] = ll.X;
            m_params[3] = ll.Y;
        }

        public override MapPoint PixelToMap(PixelPoint pixelPoint)
        {
            double pX = pixelPoint.X + m_params[2];
            double pZ = pixelPoint.Y + m_params[3];

            pX /= m_params[0];
            pZ /= m_params[1];

            double val1 = pX / k0;
            double sign1 = pZ >= 0 ? 1 : -1;
            // This inverts the forward formula: 2·atan(e^(|y|/k0)) − π/2, with the sign restored,
            // turns projected Y back into latitude in radians. For example, y/k0 ≈ 0.881 gives
            // about 0.785 rad, which is 45°.
            double val2 = sign1 * (Math.Atan(Math.Exp(sign1 * pZ / k0)) - Math.PI / 4) * 2;

            return new MapPoint((val1 + lam0) / DEGREES_TO_RADIANS, val2 / DEGREES_TO_RADIANS);
        }

        public override PixelPoint MapToPixel(MapPoint mapPoint)
        {
            // Convert to radians
            double genLong = DEGREES_TO_RADIANS * mapPoint.Longitude;
            double genLat = DEGREES_TO_RADIANS * mapPoint.Latitude;

            double posLong = k0 * (genLong - lam0);
            double sign1 = (genLat >= 0) ? 1 : -1;
            // The formula is computed on |latitude| and the sign is reapplied, which keeps the
            // result symmetric about the equator. Latitude 0 gives 0, and 45° gives ln(tan 67.5°)
            // ≈ ln 2.414 ≈ 0.881 before the k0 and scale factors are applied.
            double posLat = k0 * sign1 * Math.Log(Math.Tan(Math.PI / 4 + sign1 * genLat / 2));

            // Scale
            posLong *= m_params[0];
            posLat *= m_params[1];

            posLong -= m_params[2];  // Lower left - origin offset
            posLat -= m_params[3];

            return new PixelPoint(posLong, posLat);
        }
    }
}
