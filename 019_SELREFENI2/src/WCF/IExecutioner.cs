using System.ServiceModel;

namespace SELREFEN.I2.WCF
{
    /// <summary>
    /// Both operations take the job request as a serialized string, not as a typed object.
    /// </summary>
    [ServiceContract()]
    public interface IExecutioner
    {
        /// <summary>
        /// Executes the specifed JobRequest asychronously
        /// </summary>
        /// <param name="workRequest"> A serialized JobRequest objecct </param>
        [OperationContract]
        void ExecuteAsync(string workRequest);

        /// <summary>
        /// Executes the JobRequest contained within the message object using the
        /// channel specified within the JobRequest
        /// </summary>
        /// <param name="workRequest"> A serialized JobRequest objecct </param>
        [OperationContract]
        void Execute(string workRequest);
    }
}
