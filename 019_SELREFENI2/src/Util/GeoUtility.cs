/*
 * Computes the great-circle distance between two latitude/longitude points given in degrees, using
 * the spherical law of cosines.
 */
using System;
using System.Linq;

namespace SELREFEN.I2.Util
{
    class GeoUtility
    {
        public static double distance(double lat1, double lon1, double lat2, double lon2, char unit)
        {
            double theta = lon1 - lon2;
            double pi = 3.1415926535897931;
            double dist = Math.Sin(lat1 * pi / 180) * Math.Sin(lat2 * pi / 180) + Math.Cos(lat1 * pi / 180) * Math.Cos(lat2 * pi / 180) * Math.Cos(theta * pi / 180);
            // Rounding can push the cosine just outside [-1, 1], which would make Acos return NaN.
            dist = Math.Min(1.0, Math.Max(-1.0, dist));
            dist = Math.Acos(dist);
            dist = (dist / pi) * 180;
            // Each degree of arc is 60 × 1.1515 = 69.09 statute miles, so miles are the default
            // unit.
            dist = dist * 60 * 1.1515;
            // 'K' gives kilometres and 'N' nautical miles; any other character leaves miles.
            if (unit == 'K')
            {
                dist = dist * 1.609344;
            }
            else if (unit == 'N')
            {
                dist = dist * 0.8684;
            }
            return (dist);
        }
    }
}
