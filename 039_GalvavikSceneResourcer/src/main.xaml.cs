/*
 * Scans a scene folder tree for checked catalog subfolders and reads their "*_SceneRefs.xml"
 * files, either to list dynamic asset paths with the scenes that use them, or to report textures
 * whose width or height is not a power of two. For the texture report, every image under the
 * remote image root is walked and sized. The non-power-of-two images found are then filtered down
 * to those under "/icons/" or named as static assets by the checked scenes, and the result is
 * shown in a separate window. Both scans run on the UI thread and keep the status label repainting
 * by pumping the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Galvavik.Remoting;
using System.Windows.Input;
using System.Xml.Linq;
using System.Threading;
using System.IO;
using System.Xml.XPath;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using System.Collections;
using Microsoft.Win32;
using System.Configuration;
using System.ComponentModel;
using System.Windows.Forms;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using Directory = System.IO.Directory;


namespace GalvavikSceneResourcer
{
    public partial class Main : Window
    {
        public Main()
        {
            InitializeComponent();
            // If the registry lookup throws, for example on a denied key, a fixed install path is
            // used so the scene root box is still filled.
            string galvavikRoot;
            try
            {
                galvavikRoot = GetGalvavikRoot();
            }
            catch (Exception)
            {
                galvavikRoot = @"C:\Program Files\vizrt\galvavik\";
            }
            txtSceneRoot.Text = Path.Combine(galvavikRoot, @"data\scene");
        }

        /// <summary>
        /// Reads the "Path" value from the 64-bit view of the key first, then from the Wow6432Node
        /// view used by 32-bit installs.
        /// </summary>
        private static string GetGalvavikRoot()
        {
            // try {vi[z]rt} registry key first
            RegistryKey galvavikPath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\vi[z]rt\vi[z]modeling") ??
                                   Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\vi[z]rt\vi[z]modeling");
            string galvavikPathValue = (galvavikPath != null ? (string)galvavikPath.GetValue("Path") : @"C:\Program Files\vizrt\galvavik\");
            // A path ending in a backslash keeps its last folder, so "C:\Program Files\vizrt\galvavik\"
            // gives "C:\Program Files\vizrt\galvavik". Without the trailing backslash the last segment
            // is dropped instead.
            return Path.GetDirectoryName(galvavikPathValue);
        }

        /// <summary>
        /// Parses the strings built in CheckPO2. "Type" is greedy and takes everything up to the
        /// last '*', and the bracketed "WxH" part becomes "Size". For example, "IMAGE*set/bg
        /// [100x64]" gives Type "IMAGE", Path "set/bg" and Size "100x64".
        /// </summary>
        private readonly Regex textureRegex = new Regex(@"(?<Type>.*)\*(?<Path>.*)\s\[(?<Size>\d*x\d*)\]", RegexOptions.Compiled);
        /// <summary>
        /// Maps each dynamic asset path to the scene ref files that mention it, with the file path
        /// as both key and value. It stays null until the first scan, and each scan replaces it.
        /// </summary>
        private Dictionary<string, SortedList<string, string>> scenes = null;

        /// <summary>
        /// Holds the three regex groups of one texture row so that it can be printed again in the
        /// report.
        /// </summary>
        class Texture
        {
            public string Type { get; set; }
            public string Path { get; set; }
            public string Size { get; set; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // populate iBoss catalogs treeview
            PopulateIBossCatalogsTree();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "Please select the scenes root folder";
            dlg.SelectedPath = txtSceneRoot.Text;
            dlg.ShowNewFolderButton = false;

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtSceneRoot.Text = dlg.SelectedPath;
                // The tree is rebuilt, so any earlier check marks are lost.
                PopulateIBossCatalogsTree();
            }
        }

        private void btnScan_OnClick(object sender, RoutedEventArgs e)
        {
            Cursor c = Cursor;
            Cursor = Cursors.Wait;

            // A fresh map is made so assets from an earlier scan don't remain selectable.
            scenes = new Dictionary<string, SortedList<string, string>>();

            IEnumerable<string> dynamicAssets = new List<string>();

            var tvmain = (lstIBossCatalog.Items[0] as TreeViewModel);
            List<TreeViewModel> checkedNodes = new List<TreeViewModel>();

            GetCheckedNodes(tvmain, checkedNodes);

            foreach (var chkn in checkedNodes)
            {
                string tag = chkn.Name;

                // Only nodes below a first-level folder are used, and their folder is taken as
                // parent name plus node name under the scene root. Checked nodes directly under
                // the root are skipped.
                if (chkn._parent.Name != (lstIBossCatalog.Items[0] as TreeViewModel).Name)
                {
                    string refFolder = Path.Combine(chkn._parent.Name, tag);

                    string[] files = Directory.GetFiles(Path.Combine(txtSceneRoot.Text, refFolder), "*_SceneRefs.xml", SearchOption.AllDirectories);
                    foreach (string sceneRef in files)
                    {
                        // GetDynamicAssets runs at once because its list is built eagerly, so the
                        // scenes map is filled here. Union drops assets that appear in several
                        // files.
                        dynamicAssets = dynamicAssets.Union(GetDynamicAssets(sceneRef));
                    }
                }
            }

            dynamicAssets = dynamicAssets.OrderBy(a => a);
            // The sorted sequence is lazy and is evaluated when the list binds to it.
            lstDynamicAssetDirectories.ItemsSource = dynamicAssets;

            Cursor = c;
        }

        private void lstDynamicAssetDirectories_OnSelected(object sender, System.Windows.RoutedEventArgs e)
        {
            string scene = (string)((System.Windows.Controls.ListBoxItem)sender).Content;
            // This throws if no scan has filled the map or the asset is not in it.
            var selectedScenes = scenes[scene];

            // Strips the scene root prefix so that paths show relative to it.
            lstScenes.ItemsSource = selectedScenes.Select(sr => sr.Value.Replace(txtSceneRoot.Text, ""));
        }

        private void btnGetNonPO2_Click(object sender, RoutedEventArgs e)
        {
            Cursor c = Cursor;
            Cursor = Cursors.Wait;

            // The whole grid is disabled while the remote scan runs, so no second click can start
            // while the dispatcher is being pumped.
            ToggleGUIEnabled(false);

            try
            {
                // get all textures from the server
                IEnumerable<string> rows = GetGalvavikTextures(txtIP.Text);

                Dictionary<string, Texture> processedTextures = new Dictionary<string, Texture>();

                Dictionary<string, Texture> invalidTextures = new Dictionary<string, Texture>();

                foreach (var item in rows)
                {
                    Match m = textureRegex.Match(item);

                    if (m.Success)
                    {
                        // The key is built to match static asset paths, for example
                        // "image/set/bg.peak" for Type "IMAGE" and Path "set/bg".
                        string texturePath = m.Groups["Type"].Value.ToLower() + "/" + m.Groups["Path"].Value + ".peak";

                        var texture = new Texture
                        {
                            Type = m.Groups["Type"].Value,
                            Path = m.Groups["Path"].Value,
                            Size = m.Groups["Size"].Value
                        };

                        // add all textues to a dictionary
                        processedTextures.Add(texturePath, texture);

                        // Icon textures are always reported, whether or not any checked scene uses
                        // them.
                        if (m.Groups["Path"].Value.Contains("/icons/"))
                        {
                            invalidTextures.Add(texturePath, texture);
                        }
                    }
                }

                var tvmain = (lstIBossCatalog.Items[0] as TreeViewModel);
                List<TreeViewModel> checkedNodes = new List<TreeViewModel>();

                GetCheckedNodes(tvmain, checkedNodes);

                foreach (var chkn in checkedNodes)
                {
                    string tag = chkn.Name;

                    if (chkn._parent.Name != (lstIBossCatalog.Items[0] as TreeViewModel).Name)
                    {
                        string refFolder = Path.Combine(chkn._parent.Name, tag);

                        string[] files = Directory.GetFiles(Path.Combine(txtSceneRoot.Text, refFolder), "*_SceneRefs.xml", SearchOption.AllDirectories);
                        foreach (string sceneRef in files)
                        {
                            foreach (var sa in GetStaticAssets(sceneRef))
                            {
                                // A texture is reported only if it was found non-power-of-two on
                                // the server and is named by a static asset.
                                if (!invalidTextures.ContainsKey(sa) && processedTextures.ContainsKey(sa) && !invalidTextures.ContainsKey(sa))
                                {
                                    invalidTextures.Add(sa, processedTextures[sa]);
                                }
                            }
                        }
                    }
                }

                // combine all textures into one single string
                // that will be used by the NonPO2Textures window
                string textureCollection = string.Empty;

                // Rows are sorted by key and printed as "Type/Path", four spaces, then the size.
                foreach (var item in invalidTextures.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                {
                    textureCollection += item.Type + "/" + item.Path + "    " + item.Size + Environment.NewLine;
                }

                var winNonPO2 = new NonPO2Textures();

                winNonPO2.SetTextures(textureCollection);
                winNonPO2.Owner = this;
                winNonPO2.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Error:\n{0}.", ex.ToString()), "Error");
            }

            // This runs after both success and a caught error, so the GUI is always enabled again.
            ToggleGUIEnabled(true);

            Cursor = c;
        }

        private void ToggleGUIEnabled(bool enable)
        {
            grdMain.IsEnabled = enable;
        }

        private void PopulateIBossCatalogs()
        {
            var folders = Directory.GetDirectories(txtSceneRoot.Text);

            var section = (CatalogsSection)ConfigurationManager.GetSection("catalogsSection");

            // get list of catalogs we want to display
            var catalogsList = from CatalogElement e in section.Catalogs
                               select e.Name;

            // filter catalog folders
            var catalogs = from d in folders
                           where catalogsList.Contains(Path.GetFileName(d))
                           select d;

            lstIBossCatalog.ItemsSource = catalogs;
        }

        private void PopulateIBossCatalogsTree()
        {
            TreeViewModel tvm = new TreeViewModel();

            DataContext = tvm.CreateTree(txtSceneRoot.Text);
        }

        /// <summary>
        /// Walks depth first and adds each checked child after its checked descendants. The node
        /// passed in must have a non-null Children list.
        /// </summary>
        private void GetCheckedNodes(TreeViewModel node, List<TreeViewModel> checkedNodes)
        {
            List<TreeViewModel> children = node.Children;

            foreach (TreeViewModel child in children)
            {
                if (child.Children != null)
                {
                    GetCheckedNodes(child, checkedNodes);
                }

                // IsChecked is compared with true because an indeterminate state (null) must not
                // count.
                if (child.IsChecked == true)
                {
                    checkedNodes.Add(child);
                }
            }
        }

        /// <summary>
        /// Adds the file to the scenes map under each asset path. A file that names the same asset
        /// twice makes SortedList.Add throw, which shows the invalid scene message. Assets added
        /// before the failure stay in the returned list.
        /// </summary>
        private List<string> GetDynamicAssets(string sceneRef)
        {
            List<string> dynamicAssets = new List<string>();

            try
            {
                var doc = XDocument.Load(sceneRef);

                var assets = from el in doc.Descendants("DynamicAsset")
                             where el.Attribute("path") != null
                             select el.Attribute("path");

                foreach (var asset in assets)
                {
                    dynamicAssets.Add(asset.Value);

                    if (!scenes.ContainsKey(asset.Value))
                    {
                        scenes[asset.Value] = new SortedList<string, string>();
                    }

                    scenes[asset.Value].Add(sceneRef, sceneRef);
                }
            }
            catch (Exception ex)
            {
                // On a load or parse error the user is told and the scan goes on with whatever was
                // collected.
                MessageBox.Show(string.Format("Invalid scene file {0}. \n{1}", sceneRef, ex.ToString()), "Invalid Scene",
                            MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return dynamicAssets;
        }

        /// <summary>
        /// Any load error is caught here, so callers get an empty sequence. The query is lazy but
        /// works on the already loaded document.
        /// </summary>
        private IEnumerable<string> GetStaticAssets(string sceneRef)
        {
            try
            {
                var doc = XDocument.Load(sceneRef);

                var assets = from el in doc.Descendants("StaticAsset")
                             where el.Attribute("path") != null
                             select el.Attribute("path").Value;

                return assets;
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Invalid scene file {0}. \n{1}", sceneRef, ex.ToString()), "Invalid Scene",
                            MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Clears the lowest set bit and tests for zero. For 64, 64 &amp; 63 = 0 gives true; for
        /// 100, 100 &amp; 99 = 96 gives false. Zero also gives true.
        /// </summary>
        private bool IsPO2(int n)
        {
            return (n & (n - 1)) == 0;
        }

        private IEnumerable<string> GetGalvavikTextures(string host)
        {
            // An empty IP box means the local machine.
            host = host != string.Empty ? host : "localhost";

            var textures = new List<string>();

            // The factory is disposed when the walk and size checks end, so the rows are complete
            // lists and not tied to the connection.
            using (GalvavikRemoteServiceFactory sf = new GalvavikRemoteServiceFactory(host))
            {
                var client = sf.CreateClient();

                var files = new List<string>();

                var imageDir = client.ImageRoot;

                WalkDirectory(client, imageDir, files);

                // get all non POT textures
                CheckPO2(sf, files, textures);
            }

            return textures;
        }

        /// <summary>
        /// Collects file paths recursively, starting with the files of each directory and then its
        /// subfolders. The galvavik parameter is only passed down.
        /// </summary>
        private void WalkDirectory(GalvavikRemoteInterface galvavik, Galvavik.Remoting.Directory imageDir, List<string> files)
        {
            foreach (var file in imageDir.Files)
            {
                files.Add(file.Path);
            }

            lblStatus.Content = imageDir.Path;
            // Invoking an empty delegate at Background priority lets the pending render of the
            // label run before the walk goes on.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));

            foreach (var dir in imageDir.Directories)
            {
                WalkDirectory(galvavik, dir, files);
            }
        }

        /// <summary>
        /// Opens each image through a new client and records non-power-of-two ones as "Location
        /// [WxH]", the form textureRegex parses. Any failure on a file is noted and the loop moves
        /// on, so one bad image does not stop the scan.
        /// </summary>
        private void CheckPO2(GalvavikRemoteServiceFactory sf, List<string> files, List<string> textures)
        {
            bool errors = false;

            foreach (var file in files)
            {
                try
                {
                    var client = sf.CreateClient();
                    using (var image = client.OpenImage(file))
                    {
                        if (!(IsPO2(image.Size.X) && IsPO2(image.Size.Y)))
                        {
                            // this is a non POT image -> add to list
                            textures.Add(string.Format("{0} [{1}x{2}]", image.Location, image.Size.X, image.Size.Y));

                            // The label only changes when a non-power-of-two image is found.
                            lblStatus.Content = file;

                            this.Dispatcher.Invoke(
                                DispatcherPriority.
                                Background, new ThreadStart(delegate { }));
                        }
                    }
                }
                catch 
                {
                    errors = true;
                }
            }

            if (errors)
            {

                // The label shows only that errors happened, not which files.
                lblStatus.Content = "ERRORS encountered";
                return;
            }

            lblStatus.Content = "";
        }
    }

    /// <summary>
    /// One-way binding converter that shows only the last path segment.
    /// </summary>
    public class FileNameConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Path.GetFileName((string)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only Convert is used, so a write-back binding fails here.
            throw new NotSupportedException("Cannot convert back");
        }
    }

    /// <summary>
    /// Collection of catalog elements in the config section, keyed by Name, so two entries with the
    /// same name count as one key.
    /// </summary>
    class CatalogElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new CatalogElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((CatalogElement)element).Name;
        }
    }

    /// <summary>
    /// Maps the "catalogsSection" config section, whose "catalogs" child holds the catalog names.
    /// </summary>
    class CatalogsSection : ConfigurationSection
    {
        [ConfigurationProperty("catalogs")]
        public CatalogElementCollection Catalogs
        {
            get { return (CatalogElementCollection)base["catalogs"]; }
        }
    }
}
