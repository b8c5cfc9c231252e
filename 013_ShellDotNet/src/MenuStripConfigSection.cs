/*
 * Maps the section's XML onto typed objects: the unnamed default collection holds one MenuItem per
 * add element, MenuItemCollection creates each and keys it by category and text, and each MenuItem
 * reads its attributes through the base class indexer.
 */
using System.Configuration;

namespace ShellDotNet
{
    /// <summary>
    /// A start menu config section (MenuStrip32 or MenuStrip64): one entry a program, e.g.
    /// &lt;add Text="Terminal" Category="Tools" Prog="xterm" Icon="Window 34.ico" Confirm="true" /&gt;.
    /// </summary>
    public class MenuStripConfigSection : ConfigurationSection
    {
        /// <summary>
        /// The empty name together with IsDefaultCollection lets the add elements sit directly
        /// inside the section, with no wrapping collection element.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public MenuItemCollection MenuRootItems
        {
            get { return (MenuItemCollection) base[""]; }
        }
    }

    [ConfigurationCollection(typeof(MenuItem))]
    public class MenuItemCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// The configuration system calls this once for each add element it reads, then fills the
        /// new MenuItem from that element's attributes.
        /// </summary>
        protected override ConfigurationElement CreateNewElement()
        {
            return new MenuItem();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            var item = (MenuItem) element;
            // The key joins category and text, so the example entry gets "Tools/Terminal"; entries
            // with the same text in different categories get different keys.
            return item.Category + "/" + item.Text;
        }
    }

    public class MenuItem : ConfigurationElement
    {
        /// <summary>
        /// IsRequired makes reading the section fail when an entry lacks Text or Category.
        /// </summary>
        [ConfigurationProperty("Text", IsRequired = true)]
        public string Text
        {
            get { return (string) this["Text"]; }
        }

        [ConfigurationProperty("Category", IsRequired = true)]
        public string Category
        {
            get { return (string) this["Category"]; }
        }

        [ConfigurationProperty("Prog")]
        public string Prog
        {
            get { return (string) this["Prog"]; }
        }

        [ConfigurationProperty("Args")]
        public string Args
        {
            get { return (string) this["Args"]; }
        }

        [ConfigurationProperty("Icon")]
        public string Icon
        {
            get { return (string) this["Icon"]; }
        }

        /// <summary>
        /// A missing Confirm attribute reads as false, so an entry needs an explicit Confirm="true"
        /// to get that behaviour.
        /// </summary>
        [ConfigurationProperty("Confirm", DefaultValue = false)]
        public bool Confirm
        {
            get { return (bool) this["Confirm"]; }
        }
    }
}
