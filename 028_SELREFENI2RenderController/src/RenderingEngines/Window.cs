/*
 * Base for a display window inside a playlist. It holds scenes by id, an ordered scene sequence
 * with lookups from scene id to duration and to position, a transition name, a scene load pre-roll
 * taken from Config.SceneLoadPreRoll, and a pre-roll timer. Subclasses implement loading, running,
 * updating and clearing, and nextToRun holds an enumerator over a scene list for their use.
 */
using System.Collections.Generic;
using System.Timers;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.I2.Util;
using SELREFEN.Util;

namespace SELREFEN.I2.RenderController.RenderingEngines
{
    public abstract class Window
    {
		private string id;
		private string scrollWindow;
        private Dictionary<string, Scene> sceneMap = new Dictionary<string, Scene>();
		private bool allLoaded = false;
        private List<SceneRef> sceneSequence = new List<SceneRef>();
        private Dictionary<string, long> sceneDurationMap = new Dictionary<string, long>();
        private Dictionary<string, int> sceneIndexMap = new Dictionary<string, int>();
		private int sceneLoadPreRoll = Config.SceneLoadPreRoll;
		private string transition = string.Empty;
        private Playlist parentPlaylist;
        protected RenderControllerTimer preRollTimer = null;
        private DateTimeFrames endTime;
        /// <summary>
        /// Starts as the default enumerator, not bound to any list.
        /// </summary>
        protected List<SceneRef>.Enumerator nextToRun = default(List<SceneRef>.Enumerator);
        private bool immediateReplace = true;
		

		public Window(string id, string transition, string scrollWindow, bool immediateReplace)
		{
			this.id = id;
            this.scrollWindow = scrollWindow;
			this.transition = transition;
            this.immediateReplace = immediateReplace;
		}

        public string Id { get { return this.id; }}
        public string ScrollWindow { get { return this.scrollWindow; }}

        public bool AllLoaded 
        {
            get {return this.allLoaded;}
            set {this.allLoaded = value;}
        }

        /// <summary>
        /// Setting the sequence also fills SceneDurationMap and SceneIndexMap: scenes A, B and C
        /// give indexes 0, 1 and 2, each with its own Duration. Ids must be unique and not already
        /// present in the maps, because Dictionary.Add throws ArgumentException otherwise.
        /// </summary>
        public List<SceneRef> SceneSequence {
            get {return this.sceneSequence; }
            set
            {
                this.sceneSequence = value;
                int count = 0;
                foreach (SceneRef s in this.sceneSequence)
                {
                    this.sceneDurationMap.Add(s.Id, s.Duration);
                    this.sceneIndexMap.Add(s.Id, count);
                    count ++;
                }
            }
		}

        public Dictionary<string, long> SceneDurationMap {
            get {return this.sceneDurationMap; }
            set {this.sceneDurationMap = value;}
		}

        public Dictionary<string, int> SceneIndexMap {
            get {return this.sceneIndexMap; }
            set {this.sceneIndexMap = value; }
		}

        public string Transition {
            get {return this.transition;}
            set {this.transition = value;}
		}

        public int SceneLoadPreRoll {
            get {return this.sceneLoadPreRoll;}
            set {this.sceneLoadPreRoll = value;}
        }

        public Playlist ParentPlaylist {
            get {return this.parentPlaylist;}
            set {this.parentPlaylist = value;}
		}
		
		public bool ImmediateReplace
		{
		    get {return this.immediateReplace;}
		}

        /// <summary>
        /// Requires ParentPlaylist to be set, which Playlist.AddWindow does.
        /// </summary>
        public ulong ConnectionSessionId {
            get {return this.parentPlaylist.ConnectionSessionId;}
        }

        public DateTimeFrames EndTime {
            get { return this.endTime; }
            set { this.endTime = value; }
        }

        /// <summary>
        /// Throws ArgumentException for a duplicate scene id, and also sets the scene's
        /// back-reference.
        /// </summary>
        public virtual void AddScene(Scene s) {
            sceneMap.Add(s.Id, s);
            s.ParentWindow = this;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown id rather than returning null.
        /// </summary>
        public virtual Scene GetScene(string id) {
            return this.sceneMap[id];
        }

        /// <summary>
        /// Stops the pending pre-roll timer, if any, and drops it so that a later call does
        /// nothing.
        /// </summary>
        public void ClearCallbackTimer() {
            if (preRollTimer != null) {
                preRollTimer.Stop();
                preRollTimer = null;
            }
        }

        public abstract void Load();
        public abstract void Run(DateTimeFrames startTime, long startDelay);
		public abstract void Update(DateTimeFrames startTime, Window w);
        public abstract void Unload();
        public abstract void Clear();
        public abstract void Clear(DateTimeFrames cmdTime);
        public abstract void CancelPendingClear();
        public abstract void Reset();
    
    }
}
