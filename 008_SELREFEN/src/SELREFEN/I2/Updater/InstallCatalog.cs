/*
 * Keeps one XML record per product at SystemRoot\Upgrades\Catalogs\<lowercased name>.xml.
 * FindProduct reads that record, and UpdateProduct replaces it while keeping the old record in its
 * history.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using SELREFEN.SE.Util;

namespace SELREFEN.I2.Updater
{
    public class InstallCatalog
    {
        public static InstalledProduct FindProduct(string name)
        {
            // The name is lowercased, so lookups ignore case; a missing file means the product
            // counts as not installed and null is returned.
            string productResult = Path.Combine(Configure.SystemRoot, Path.Combine(@"Upgrades\Catalogs", name.ToLower() + ".xml"));

            if (File.Exists(productResult))
                return SETools.DeserializeObject<InstalledProduct>(productResult);

            return null;
        }

        /// <summary>
        /// Writes a new record that carries the old one in its history. For example, an existing
        /// record 1.0 with history [0.9], updated to 1.1, gives a record 1.1 with history [1.0,
        /// 0.9]. The nested History of each entry is cleared so only one level is stored. The
        /// catalog folder is created when missing.
        /// </summary>
        public static void UpdateProduct(string name, Version version, bool valid, DateTime installDate)
        {
            InstalledProduct product = new InstalledProduct(name, version, valid, installDate);

            string catalogFolder = Path.Combine(Configure.SystemRoot, @"Upgrades\Catalogs");
            string productResult = Path.Combine(catalogFolder, name.ToLower() + ".xml");

            if (!Directory.Exists(catalogFolder))
                Directory.CreateDirectory(catalogFolder);

            if (File.Exists(productResult))
            {
                InstalledProduct current = SETools.DeserializeObject<InstalledProduct>(productResult);

                product.History = current.History;
                product.History = new[] { current }.Concat(product.History).ToList();
            }

            if (product.History != null)
                product.History.ForEach(h => { h.History = null; });

            SETools.SerializeObject<InstalledProduct>(product, productResult);
        }
    }
}
