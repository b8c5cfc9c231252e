/*
 * Describes one numbered audio track by the names of its clip, volume and balance channels, plus
 * an optional director and a director id. The track number is fixed at construction, and Clone
 * returns a copy with its own director.
 */
using System;
namespace SELREFEN.I2.RenderController.Galvavik
{
    public class GalvavikAudioTrack : ICloneable
    {
        int track;
        string clip;
        string volume;
        string balance;
        GalvavikDirector director;
        /// <summary>
        /// The track number has no setter, so it keeps the value given here for the object's whole
        /// life.
        /// </summary>
        public GalvavikAudioTrack(int track)
        {
            this.track = track;
        }
        #region Properties

        /// <summary>
        /// DirectorId is stored apart from the Director object, and neither setter updates the
        /// other.
        /// </summary>
        public string DirectorId
        {
            get;
            set;
        }
        public object Clone()
        {
            GalvavikAudioTrack vGalvavik = (GalvavikAudioTrack)this.MemberwiseClone();

            // The copy gets its own director, so changing one track's director never touches the
            // other; a null director stays null in the copy.
            vGalvavik.director = this.director == null ? null : (GalvavikDirector)this.director.Clone();
            return vGalvavik;
        }
        public string ClipChannel
        {
            get { return clip; }
            set { clip = value; }
        }
        public string VolumeChannel
        {
            get { return volume; }
            set { volume = value; }
        }
        public string BalanceChannel
        {
            get { return balance; }
            set { balance = value; }
        }
        public GalvavikDirector Director
        {
            get { return director; }
            set { director = value; }
        }
        public int Track
        {
            get { return track; }
        }
        #endregion
    }
}
