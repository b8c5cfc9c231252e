/*
 * WCF contract covering process restarts, machine restart, status writing and update installs. The
 * restart and shutdown-event calls are one-way, while WriteStatus and both install calls are
 * request-reply, so callers wait for them.
 */
using System.ServiceModel;

namespace SELREFEN.I2.WCF
{
	[ServiceContract()]
	public interface II2Service
	{
		[OperationContract(IsOneWay=true)]
		void RestartProcess(string name);

		[OperationContract(IsOneWay=true)]
		void RestartProcesses();
		
		[OperationContract(IsOneWay=true)]
		void ShutdownAndRestartMachine();
		
		[OperationContract]
		void WriteStatus(string path);

		[OperationContract]
		void InstallUpdates();

		[OperationContract]
		void InstallUpdate(string releaseName);

		[OperationContract(IsOneWay=true)]
		void ReceiveShutdownEvent();
    }
}
