using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace GalvavikSceneResourcer
{
    /// <summary>
    /// A node of the catalogs tree (the scene root, its catalog folders and their folders) with a
    /// check box; checking or clearing a node does the same to every node below it.
    /// </summary>
    public class TreeViewModel : INotifyPropertyChanged
    {
        public TreeViewModel _parent;
        private bool? isChecked = false;

        public string Name { get; set; }
        public List<TreeViewModel> Children { get; } = new List<TreeViewModel>();

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                foreach (TreeViewModel child in Children)
                    child.IsChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Makes this node the root of the tree over a scene root folder, named after the folder, with
        /// the catalog folders under it and their folders under each; returns the root as the tree's
        /// only item.
        /// </summary>
        public List<TreeViewModel> CreateTree(string sceneRoot)
        {
            Name = sceneRoot;
            foreach (string catalogFolder in Directory.GetDirectories(sceneRoot))
            {
                TreeViewModel catalog = new TreeViewModel { Name = Path.GetFileName(catalogFolder), _parent = this };
                Children.Add(catalog);
                foreach (string folder in Directory.GetDirectories(catalogFolder))
                    catalog.Children.Add(new TreeViewModel { Name = Path.GetFileName(folder), _parent = catalog });
            }
            return new List<TreeViewModel> { this };
        }
    }
}
