/*
 * Named collection type for ProvisionFileInfo items, adding nothing beyond Collection<T>.
 */
using System.Collections.ObjectModel;
using SELREFEN.Util.DataContracts;

namespace SELREFEN.Util.DataContracts
{
	public class ProvisionFileInfoCollection : Collection<ProvisionFileInfo>
	{
	}
}
