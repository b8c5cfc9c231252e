/*
 * Service endpoint that logs each requested feed type and hands it to the running application's
 * GetFeed, returning its Atom formatter.
 */
using System.ServiceModel.Syndication;
using SELREFEN.I2.WCF;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.MsgFeeder.WCF {
    public class MsgFeederWCFService : IMsgFeeder {
        public Atom10FeedFormatter GetFeed( string feedType ) {
            Log.Debug( "MsgFeeder.GetFeed: {0}", feedType );
            return MsgFeederApp.Instance.GetFeed( feedType );
        }
    }
}
