using System;
using System.Collections.Generic;
using System.Xml.Serialization;


namespace SELREFEN.I2.Util.ImageConfig
{
    public class ScalingMethod
    {
    }

    public class ColorAverageScale : ScalingMethod
    {
    }

    public class FixedPaletteScale : ScalingMethod
    {
    }

    
    /// <summary>
    /// Used for XML deserialization; the field names and attributes set the element shape.
    /// </summary>
    public class Range
    {
        //============================================
        //Distances for a range are in KM.  
        //Values of 0 for **either** Min or Max have the following meanings....
        //Min == 0 -> anything less than Max
        //Max == 0 -> anything greater than min
        //Min == Max == 0 -> illegal configuration
        [XmlAttribute("min")]
        public int Min;
        [XmlAttribute("max")]
        public int Max;
        [XmlAttribute("type")]
        public string Type;

        //Used by "oil paint" smoothing
        public int Radius;
        //Used by Smooth Round
        public int Scale;
        /// <summary>
        /// Fields without XmlAttribute are read as child elements.
        /// </summary>
        public double Round;
        //Used by Gauss2d
        public int Gaussian;
        //Used by drop shadow
        public int DropShadow;

    }

    public class SmoothConfig
    {
        
        //Ranges MUST be sorted in DISTANCE-ASCENDING order and not overlap
        [XmlArrayItem("Range", typeof(Range))]
        public List<Range> ValidRanges;
        [XmlElement("DefaultRange")]
        public Range DefaultRange;

        /// <summary>
        /// Returns the first range that matches in list order, so the list order decides overlaps.
        /// Returns DefaultRange if none match, and throws if ValidRanges is null.
        /// </summary>
        public Range GetParamsForRange(double distance)
        {
            foreach (Range r in ValidRanges)
            {
                bool bHasMax = false, bHasMin = false;
                if (r.Max != 0)
                {
                    bHasMax = true;
                }
                if (r.Min != 0)
                {
                    bHasMin = true;
                }

                // With Min of 0, a Max of 0 as well matches only distance 0 or less, so the
                // illegal Min = Max = 0 case never reaches the Max-only branch.
                if (!bHasMin && distance <= r.Max)
                {
                    return r;
                }
                else if (bHasMax)
                {
                    if ((bHasMin) && (distance >= r.Min) && (distance <= r.Max))
                    {
                        return r;
                    }
                }
                else if (!bHasMax && (distance >= r.Max))
                {
                    return r;
                }
            }
            return DefaultRange;
        }

    }

    public class MapProjection
    {

    }

    public class MercatorMapProjection : MapProjection
    {
    }

    public class EquidistantCylindricalMapProjection : MapProjection
    {
    }


}
