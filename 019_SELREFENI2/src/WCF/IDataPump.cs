/*
 * WCF contract whose two operations are one-way: callers send a file name and get no reply.
 */
using System.ServiceModel;

namespace SELREFEN.I2.WCF
{
	[ServiceContract()]
	public interface IDataPump
	{
		[OperationContract(IsOneWay=true)]
		void EnqueueFile(string fileName, ulong id);

		[OperationContract(IsOneWay=true)]
		void DequeueFile(string fileName); 
	}
}
