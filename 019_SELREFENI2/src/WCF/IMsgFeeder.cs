using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Syndication;

namespace SELREFEN.I2.WCF
{
    [ServiceContract]
    public interface IMsgFeeder
    {
        /// <summary>
        /// Returns a feed formatter for the passed in type
        /// Exposed as a RESTful interface
        /// </summary>
        [OperationContract]
        [WebGet]
        Atom10FeedFormatter GetFeed(string feedType);
    }
}
