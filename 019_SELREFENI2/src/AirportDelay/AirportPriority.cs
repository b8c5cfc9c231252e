namespace SELREFEN.I2.AirportDelay
{
	/// <summary>The AirportPriority class provides a data structure for holding
	/// the information for an airport.</summary>
	public class AirportPriority
	{
        /// <summary>
        /// Fields default to 0 and empty strings until the constructor sets them. The constructor
        /// does not check its arguments.
        /// </summary>
        int priorityNumber = 0;
        string airportCode = "";

        /// <summary>
        /// Gets or sets the airport name.
        /// </summary>
        public string AirportName  { get { return airportName; } set { airportName = value; } } 

        string airportName = "";

        /// <summary>
        /// This c-tor initializes the public variables.
        /// </summary>
        /// <param name="priority">Priority.</param>
        /// <param name="iata">IATA code.</param>
        /// <param name="airportNm">Airport name.</param>
		public AirportPriority(int priority, string iata, string airportNm)
		{
			priorityNumber = priority;
			airportCode = iata;
			airportName = airportNm;
		}

        /// <summary>
        /// Gets or sets the Priority
        /// </summary>
		public int Priority
		{
			get {
				return priorityNumber;
			}
			set {
				priorityNumber = value;
			}
		}

        /// <summary>
        /// Gets or sets the aitport code.
        /// </summary>
		public string AirportCode
		{
			get {
				return airportCode;
			}
			set {
				airportCode = value;
			}
		}
	}
}
