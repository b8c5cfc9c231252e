// Stand-in for System.ServiceProcess.ServiceController (Mono's throws NotImplementedException off
// Windows): only the members SELREFEN.I2.Updater calls. There is no service control manager here: the
// program that runs a service and hosts the caller in its process (the I2Service runs the Updater)
// offers the service to the caller's application domain, AppDomain.SetData(service name, IService).
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public interface IService
    {
        bool Running { get; }
        void Start();
    }

    public class ServiceController
    {
        private readonly IService service;

        public ServiceController(string name)
        {
            service = AppDomain.CurrentDomain.GetData(name) as IService;
            if (service == null)
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", name));
        }

        public ServiceControllerStatus Status
        {
            get { return service.Running ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Refresh()
        {
        }

        public void Start()
        {
            service.Start();
        }

        /// <summary>
        /// The services offered here do not pause, so there is none to continue.
        /// </summary>
        public void Continue()
        {
            throw new InvalidOperationException("The service cannot be continued: it is not paused.");
        }
    }
}
