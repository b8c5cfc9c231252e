using System.Xml;

namespace SELREFEN.I2.TrafficIncident
{
    /// <summary>
    /// Helper class to store sorted matched criteria
    /// </summary>
    public class TrafficIncidentRecord
    {
        /// <summary>
        /// All fields are set once in the constructor. The private setters do nothing, so a record
        /// never changes after it is built.
        /// </summary>
        private XmlNode node;
        private int radiusIndex;
        private int criterionIndex;
        private double ranking;

        // the attributes of each one of these is private, so we normally can't construct a "full" instance of a TrafficIncidentRecord 
        // outside of the class, but we have this private default constructor anyways for safety purposes
        private TrafficIncidentRecord() {}

        public TrafficIncidentRecord(XmlNode argNode, int argRadiusIndex, int argCriterionIndex, double argRanking)
        {
            this.node = argNode;
            this.radiusIndex = argRadiusIndex;
            // The criterion index is looked up again through config.GetCriterion when logging, so
            // it must stay a valid position in ConfigCriteria.
            this.criterionIndex = argCriterionIndex;
            // A higher ranking sorts first within the same radius and criterion. Its scale depends
            // on the criterion: inverse distance, inverse list position, or delay minutes.
            this.ranking = argRanking;
        }

        public XmlNode Node
        {
            get { return node; }
            private set { }
        }

        public int RadiusIndex
        {
            get { return radiusIndex; }
            private set { }
        }

        public int CriterionIndex
        {
            get { return criterionIndex; }
            private set { }
        }

        public double Ranking
        {
            get { return ranking; }
            private set { }
        }
    }
}
