/*
 * Wraps another log handler so that only documents the filter passes are written, and the rest are
 * dropped without notice. Both the filter and the handler are required at construction.
 */
using System.Xml;

using SELREFEN.Util.Logging.Filter;

namespace SELREFEN.Util.Logging {
  public class FilteredLogHandler: AbstractLogHandler {

    public FilteredLogHandler(ILogFilter filter, Log.IHandler logHandler) {
      if(filter == null) {
        throw new System.ArgumentNullException("filter");
      }

      if(logHandler == null) {
        throw new System.ArgumentNullException("logHandler");
      }

      this.filter = filter;
      this.logHandler = logHandler;
    }

    override public void Write(XmlDocument doc){
      if(filter.Pass(doc)){
        logHandler.Write(doc);
      }
    }

    ILogFilter filter;
    Log.IHandler logHandler;
  }
}
