namespace SELREFEN.I2.Util.DataAccess
{
    /// <summary>
    /// A node of a data view descriptor: a var, field, const field, condition or script node.
    /// </summary>
    public interface IDataViewNode
    {
    }
}
