/*
 * WCF endpoint that forwards requests to the running RenderControl. Both calls take
 * RenderControl.Locker, the lock Stop holds while clearing Instance, so the instance cannot
 * disappear between the null check and the call. When no controller is running, documents are
 * dropped and PlaylistActive returns false.
 */
using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.I2.WCF;
using SELREFEN.I2.RenderController.RenderingEngines;

namespace SELREFEN.I2.RenderController.WCF
{
    public class RenderControllerWCFService : IRenderController
    {
        
        public void ProcessDoc(string xmlFile)
        {
            Log.Debug("Enqueueing render control document {0}", xmlFile);
            lock (RenderControl.Locker) {
                if (null != RenderControl.Instance) 
                {
					RenderControl.Instance.EnqueueDoc(xmlFile);
				    }
		    }
    }

		public bool PlaylistActive(string id)
		{
				lock (RenderControl.Locker) {
					if (null != RenderControl.Instance) 
					{
						return RenderControl.Instance.PlaylistActive(id); 
					}			
				}
				return false;
		}
}


}
