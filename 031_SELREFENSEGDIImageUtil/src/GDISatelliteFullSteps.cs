using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using FreeImageAPI;
using FreeImageAPI.Metadata;
using SELREFEN.SE.Util.Image.Util;
using SELREFEN.Util;

namespace SELREFEN.SE.GDIImageUtil
{
    /// <summary>
    /// Wrapper for solving the entire Satellite process from input file to output file
    /// </summary>
    public class GDISatelliteFullSteps : GDIFullProcessor
    {
        /// <summary>
        /// Call each of the underlying processing steps in the necessary order
        /// </summary>
        /// <param name="imageFileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="lowerLeftX"></param>
        /// <param name="lowerLeftY"></param>
        /// <param name="cutWidth"></param>
        /// <param name="cutHeight"></param>
        /// <param name="finalWidth"></param>
        /// <param name="finalHeight"></param>
        /// <param name="colorList"></param>
        /// <param name="maxAlpha"></param>
        /// <param name="rgbMaskFlag"></param>
        /// <param name="xScale">Need this for geo ref</param>
        /// <param name="yScale">Need this for geo ref</param>
        /// <param name="upperLeftTieWidth">Need this for geo ref</param>
        /// <param name="upperLeftTieHeight">Need this for geo ref</param>
        /// <param name="longitude">Need this for geo ref</param>
        /// <param name="latitude">Need this for geo ref</param>
        /// <param name="tempFolderName"> </param>
        public void Process(string imageFileName, string outputFileName, float lowerLeftX, float lowerLeftY, float cutWidth, float cutHeight,
            int finalWidth, int finalHeight, List<RGB_Color> colorList, uint maxAlpha, bool rgbMaskFlag, double xScale, double yScale,
            double longitude, double latitude, double upperLeftTieWidth,
            double upperLeftTieHeight, string tempFolderName)
        {
            // There is no border or smoothing pass here. The cropped, scaled and transparent image
            // goes straight to georeferencing.
            var scaleImage = PreProcess(imageFileName, lowerLeftX, lowerLeftY, cutWidth, cutHeight, finalWidth, finalHeight, colorList, tempFolderName);
        
            var tempfilename = GeoReferenceFileMerc(xScale, yScale, longitude, latitude, upperLeftTieWidth, upperLeftTieHeight, tempFolderName, scaleImage);

            // File.Delete does nothing when the file is absent. File.Move would fail if the target
            // already existed.
            File.Delete(outputFileName);
            File.Move(tempfilename, outputFileName);
            // Not reached if an earlier step throws, so the bitmap is then left for the finalizer.
            scaleImage.Dispose();            
        }
    }
}
