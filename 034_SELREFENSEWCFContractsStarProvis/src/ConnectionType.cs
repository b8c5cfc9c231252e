/*
 * Chooses the binding and URL scheme that ConnectionInfo uses.
 */
namespace SELREFEN.SE.WCFContracts.StarProvision
{
    public enum ConnectionType
    {
        NetTcp,
        Http
    }
}
