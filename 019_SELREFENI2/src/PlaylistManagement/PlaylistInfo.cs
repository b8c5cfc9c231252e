using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace SELREFEN.I2.PlaylistManagement
{
    /// <summary>
    /// POD structure that contains information about a built PLAYLIST.PL file, such as
    /// total duration, number of products, etc.  Rules for this population of this memeber might be
    /// confusing to someone trying to use this information, thus, this is centrallized here for all
    /// calculations as they apply to one PLAYLIST.PL file.
    /// </summary>
    public class PlaylistInfo
    {
        public readonly XmlDocument Xml;
        public readonly int NominalDuration;
        public readonly int ActualDuration;
        public readonly bool ReloadAndRepeat;
        public readonly bool IsEmpty;
        public readonly bool HasSingleFixedProduct;

        public PlaylistInfo(XmlDocument doc, int nominalDuration, int actualDuration, bool reloadAndRepeat, List<Product> products)
        {
            this.Xml = doc;
            this.NominalDuration = nominalDuration;
            this.ActualDuration = actualDuration;
            this.ReloadAndRepeat = reloadAndRepeat;
            // A null product list counts as empty and never as a single fixed product.
            if (products == null)
            {
                IsEmpty = true;
                HasSingleFixedProduct = false;
            }
            else
            {
                // Products that are present but add up to zero duration still count as empty.
                IsEmpty = (products.Count == 0 || products.Sum(p => p.Duration) == 0);
                // True for exactly one product, or for any non-empty list whose first product has
                // RepeatInterval 1, whatever the rest hold.
                HasSingleFixedProduct = (products.Count == 1 || (products.Count > 0 && products[0].PlProps.RepeatInterval == 1));
            }
        }
        /// <summary>
        /// HasSingleFixedProduct is not included in this text.
        /// </summary>
        public override string ToString()
        {
            return "PlaylistInfo(NominalDuration:" + NominalDuration +
                ", ActualDuration:" + ActualDuration +
                ", ReloadAndRepeat:" + ReloadAndRepeat +
                ", IsEmpty:" + IsEmpty + ")";
        }
        public static string ToString(IEnumerable<PlaylistInfo> list)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("List of BuiltPlaylistInfo: ");
            int base_length = sb.Length;
            int count = 0;
            foreach (PlaylistInfo pi in list)
            {
                sb.AppendLine();
                sb.Append("\t[").Append(count++).Append("] ").Append(pi.ToString());
            }
            // The count goes right after the header, so two entries read "List of
            // BuiltPlaylistInfo: 2 elements" followed by lines [0] and [1]; an empty list gives "0
            // elements".
            sb.Insert(base_length, count + " elements");
            return sb.ToString();
        }
    }
}
