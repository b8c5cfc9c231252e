using System.Collections.Generic;

namespace SELREFEN.I2.PlaylistManagement {
    /// <summary>
    /// Class in order to hold playlist inormation. That is; WindowName, ProdGroups, Repeat etc.
    /// Used in writing xml elements for playlist doc in window element, which carries window name followed
    /// by ProdGroups for that given playlist (i.e. list of product names).
    /// </summary>
    public class Playlist {
        private string windowName;
        public string WindowName {
            get { return windowName; }
            set { windowName = value; }
        }

        private string transition;
        public string Transition {
            get { return transition; }
            set { transition = value; }
        }

        private bool repeat;
        public bool Repeat {
            get { return repeat; }
            set { repeat = value; }
        }

        /// <summary>
        /// Can be read but not replaced; callers fill the list through the getter.
        /// </summary>
        private List<Product> products = new List<Product>(); // list of product names
        public List<Product> Products {
            get { return products; }
        }
    }
}
