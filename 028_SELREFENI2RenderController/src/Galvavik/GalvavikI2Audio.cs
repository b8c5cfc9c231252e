/*
 * Audio item that keeps a path, a truncate flag and a mode on top of the base audio settings, and
 * picks a vocal clip for itself from a data reference's table. ResolveAudioClip turns the item's
 * start and end frames into a target duration through the director. It then scans numbered clip
 * fields in order and stores the chosen clip name and its duration. The nested comparer orders
 * items by handing off to the base class comparer.
 */
using System;
using System.Collections.Generic;
using SELREFEN.Util.Logging;
using SELREFEN.I2.Util;
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.I2.RenderController.Galvavik.DataRef;

namespace SELREFEN.I2.RenderController.Galvavik
{
    public class GalvavikI2Audio : GalvavikAudio
    {
        /// <summary>
        /// Typed wrapper so lists of GalvavikI2Audio can be sorted with the same ordering as
        /// GalvavikAudio.Comparer.
        /// </summary>
        public class GalvavikI2AudioComparer : IComparer<GalvavikI2Audio>
        {
            public GalvavikI2AudioComparer() : base()
            {
            }

            public virtual int Compare(GalvavikI2Audio x, GalvavikI2Audio y)
            {
                return GalvavikAudio.Comparer.Compare(x, y);
            }

        }

        /// <summary>
        /// One shared comparer instance serves every caller.
        /// </summary>
        public static GalvavikI2AudioComparer Comparer { get { return comparer; } }
        private static GalvavikI2AudioComparer comparer = new GalvavikI2AudioComparer();

        public GalvavikI2Audio(string path, double volume, double balance, int startFrame, int endFrame, int track, double inputVolume, bool truncate, int mode, GalvavikScene scene)
            : base(volume, balance, startFrame, endFrame, track, inputVolume, scene,mode)
        {
            this.path = path;
            this.allowTruncate = truncate;
            this.mode = mode;
        }

        /// <summary>
        /// Results land in duration and audioClip, which are reset first, so if no clip qualifies
        /// the item ends with duration 0 and a null clip.
        /// </summary>
        public void ResolveAudioClip(GalvavikDirector director, long durationLimit, GalvavikDataReference dataReference)
        {
            double startTime = director.CalcAbsoluteTime(StartFrame, durationLimit);
            double endTime = director.CalcAbsoluteTime(EndFrame, durationLimit, true);
            double durationToSet = endTime - startTime;

            // In mode 3 the whole durationLimit replaces the span computed from the frames.
            if (mode == 3)
            {
                durationToSet = durationLimit;
            }

            int vocalClipIndex = 0;
            bool found = false;
            bool hasMoreClips = true;

            duration = 0;
            audioClip = null;

            // Scans vocalClip0, vocalClip1 and so on, and stops at the first index missing either
            // the clip key or its Length key; a pair with an empty value is skipped without ending
            // the scan.
            while (hasMoreClips && !found)
            {
                string audioClipField = String.Format("vocalClip{0}", vocalClipIndex);
                string lengthField = String.Format("vocalClip{0}Length", vocalClipIndex);

                if (dataReference.DataTable.ContainsKey(audioClipField) && dataReference.DataTable.ContainsKey(lengthField))
                {
                    string testAudioClip = dataReference.DataTable[audioClipField];
                    string testLength = dataReference.DataTable[lengthField];

                    if (!String.IsNullOrEmpty(testAudioClip) && !String.IsNullOrEmpty(testLength))
                    {
                        double length = Convert.ToDouble(testLength);
                        // Example: a stored length of "2.5" becomes 75 before it is compared with
                        // durationToSet.
                        length *= 30;

                        // With truncation allowed, the first non-empty clip wins whatever its
                        // length, and it takes the target duration rather than its own.
                        if (allowTruncate)
                        {
                            duration = durationToSet;
                            audioClip = testAudioClip;
                            found = true;
                        }

                        // Otherwise the first clip that fits wins: with durationToSet 90 and
                        // lengths 4 and 2.5 (120 and 75), the second is chosen with duration 75.
                        if (!found && (length <= durationToSet))
                        {
                            duration = length;
                            audioClip = testAudioClip;																		
                            found = true;
                        }
                    }

                    vocalClipIndex++;
                }
                else
                {
                    hasMoreClips = false;
                }
            }
        }

        public string Path { get { return path; } }
        public bool AllowTruncate { get { return allowTruncate; } }
        public int Mode { get { return mode; } }

        private string path;
        private bool allowTruncate;
        private int mode;
    }

}
