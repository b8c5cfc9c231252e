/*
 * Models a scene with an id, a path, a loaded flag, an owning window and a list of data
 * references. Adding a reference links it back to the scene, and cloning copies each reference so
 * that the copy's list is independent of the original's.
 */
using System;
using System.Collections.Generic;

namespace SELREFEN.I2.RenderController.RenderingEngines
{
    public class Scene : ICloneable
    {
        string id;

        string path;
        bool loaded;

        Window parentWindow;
        public Scene(string id, string path)
        {
            this.id = id;
            this.path = path;
            loaded = false;
        }

        /// <summary>
        /// Clone builds its copy through this constructor, and derived classes can do the same. The
        /// parent window is shared with the source, not copied.
        /// </summary>
        protected Scene(Scene s)
        {
            this.id = s.id;
            this.path = s.path;
            this.loaded = s.loaded;
            this.parentWindow = s.parentWindow;
            drl = new List<DataReference>();
            foreach (DataReference item in s.drl)
            {
                drl.Add((DataReference)item.Clone());
            }
        }
        #region ICloneable 成员

        public virtual object Clone()
        {
            return new Scene(this);
        }

        #endregion
        #region Properties
        public string Id
        {
            get { return id; }
            set { id = value; }
        }
        public string ScenePath
        {
            get { return path; }
        }
        public bool isLoaded
        {
            get { return loaded; }
            set { loaded = value; }
        }
        public Window ParentWindow
        {
            get
            {
                return parentWindow;
            }
            set { parentWindow = value; }
        }

        /// <summary>
        /// Reads through the parent window, so ParentWindow must be set first, otherwise a
        /// NullReferenceException is thrown.
        /// </summary>
        public ulong ConnectionSessionId
        {
            get
            {
                return parentWindow.ConnectionSessionId;
            }
        }
        #endregion
        List<DataReference> drl = new List<DataReference>();
        public virtual void AddDataReference(DataReference r)
        {
            drl.Add(r);
            r.ParentScene = this;
        }
        /// <summary>
        /// Returns the live list, so items added through it skip AddDataReference and get no
        /// ParentScene.
        /// </summary>
        public IList<DataReference> DataReferences
        {
            get { return drl; }
        }
        /// <summary>
        /// Searches the list in order and returns the first reference whose Name matches exactly,
        /// or null when none does.
        /// </summary>
        public DataReference GetDataReference(string name)
        {
            foreach (DataReference item in drl)
            {
                if (item.Name == name)
                {
                    return item;
                }
            }

            return null;
        }
    }
}
