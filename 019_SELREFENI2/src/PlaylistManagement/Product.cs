/*
 * Describes one product in a playlist: its scene, data references, duration and ordering, plus the
 * PlaylistProperties and ProductConfig that govern it. The copy constructor makes a numbered
 * repetition of a product that shares the original's data-ref list, properties and config.
 * HideInTransition combines that repetition number with OnlyShowInTransitionOnce, and isCompatible
 * checks the properties' exclusive product list.
 */
using System.Collections.Generic;
using SELREFEN.I2.Bulletin;

namespace SELREFEN.I2.PlaylistManagement
{
    public class Product
    {
        private string name;
        private string displayName = "";
        /// <summary>
        /// Stays at int.MaxValue until a bucket order is assigned.
        /// </summary>
        private int bucketOrder = int.MaxValue;
        private int iteration;
        private List<DataRef> sceneDataRefs = new List<DataRef>();
        private long duration;
        private string scenePath;
        private PlaylistProperties plProps;
        private ProductConfig config;

        public Product()
        {

        }

        public Product(Product p, int iteration)
        {
            this.name = p.Name;
            this.displayName = p.DisplayName;
            this.duration = p.Duration;
            this.scenePath = p.ScenePath;
            // Copies the list reference, not its items. Every copy made this way therefore shares
            // one list with its source, and changes made through SceneDataRefs show up in all of
            // them.
            this.sceneDataRefs = p.SceneDataRefs;
            this.plProps = p.PlProps;
            this.config = p.Config;
            this.bucketOrder = p.BucketOrder;
            this.iteration = iteration;
        }

        /// <summary>
        /// Tells whether this product may be compatible with the product having the given product name
        /// </summary>
        /// <param name="prodName">the given product name</param>
        public bool isCompatible(string prodName)
        {
            // With no PlaylistProperties, every product name counts as compatible. Otherwise, a
            // name listed as exclusive makes this return false.
            bool retVal = true;

            if (this.plProps != null)
            {
                retVal = !this.plProps.containsExclusiveProduct(prodName);
            }

            return retVal;
        }


        public override string ToString()
        {
            // displayName and scenePath print as "null" when unset, while a null name prints as
            // nothing because string concatenation treats null as empty.
            return "Product(Name:" + this.name + ", DisplayName:" + (displayName ?? "null") + 
                ", Duration:" + this.duration + ",ScenePath:" + (this.scenePath ?? "null") + 
                ", BucketOrder:" + this.bucketOrder + 
                ", Iteration=" + this.iteration +
                (plProps == null ? "" : " " + this.plProps.ToString());
        }

        #region GetSet

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string DisplayName
        {
            get { return this.displayName; }
            set { this.displayName = value; }
        }

        public int BucketOrder
        {
            get { return this.bucketOrder; }
            set { this.bucketOrder = value; }
        }

        public int Iteration
        {
            get { return this.iteration; }
            set { this.iteration = value; }
        }

        public long Duration
        {
            get { return this.duration; }
            set { this.duration = value; }
        }

        public string ScenePath
        {
            get { return this.scenePath; }
            set { this.scenePath = value; }
        }

        public List<DataRef> SceneDataRefs
        {
            // The property has no setter, but callers can still add to or remove from the returned
            // list.
            get { return this.sceneDataRefs; }
        }

        public PlaylistProperties PlProps
        {
            get { return this.plProps; }
            set { this.plProps = value; }
        }

        public ProductConfig Config
        {
            get { return this.config; }
            set { this.config = value; }
        }
       
        public bool HideInTransition
        {
            get
            {
                // Because of the &&, plProps is read only when Iteration is above zero, so the
                // first pass (Iteration 0) is never hidden.
                return this.Iteration > 0 && this.plProps.OnlyShowInTransitionOnce;
            }
        }

        #endregion

    }
}
