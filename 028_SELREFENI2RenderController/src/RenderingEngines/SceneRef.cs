namespace SELREFEN.I2.RenderController.RenderingEngines
{
    /// <summary>
    /// One entry of a window's scene sequence: the scene instance id and its duration in frames.
    /// </summary>
    public class SceneRef
    {
        private readonly string id;
        private readonly long duration;

        public SceneRef(string id, long duration)
        {
            this.id = id;
            this.duration = duration;
        }

        public string Id { get { return this.id; } }
        public long Duration { get { return this.duration; } }
    }
}
