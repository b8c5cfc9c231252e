using System.ComponentModel;

namespace SELREFEN.Util.Configuration
{
	/// <summary>
	/// Address details for an e-mail.
	/// </summary>
	[Description("An e-mail address.")]
	public class EmailAddress
	{
		string address;

		/// <summary>
		/// The destination address.
		/// </summary>
		[Description("The destination address of an e-mail.")]
		public string Address
		{
			// Not validated: any string, including null or empty, is stored as given.
			get { return address; }
			set { address = value; }
		}
	}
}
