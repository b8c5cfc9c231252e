using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using FreeImageAPI.Metadata;
using SELREFEN.SE.Util.Image.Util;
using SELREFEN.Util.Logging;
using SELREFEN.Util;

namespace SELREFEN.SE.GDIImageUtil
{
    /// <summary>
    /// Wrapper responsible for all radar processing
    /// </summary>
    public class GDIRadarFullSteps : GDIFullProcessor
    {
        /// <summary>
        /// Padding in pixels added on every side before smoothing, so the smoother has room past
        /// the real image edge. With a 200x100 image the padded buffer is 260x160.
        /// </summary>
        private const int BUFFER_AMOUNT = 30;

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
        /// <param name="radius"></param>
        /// <param name="scale"></param>
        /// <param name="round"></param>
        /// <param name="dropShadow"></param>
        /// <param name="gaussian"></param>
        /// <param name="enableSmoothing"></param>
        /// <param name="xScale">Need this for geo ref</param>
        /// <param name="yScale">Need this for geo ref</param>
        /// <param name="upperLeftTieWidth">Need this for geo ref</param>
        /// <param name="upperLeftTieHeight">Need this for geo ref</param>        
        /// <param name="longitude">Need this for geo ref</param>
        /// <param name="latitude">Need this for geo ref</param>
        /// <param name="tempFolderName"> </param>         
        /// <param name="keepBorders"> </param>
        public void Process(string imageFileName, string outputFileName, float lowerLeftX, float lowerLeftY, float cutWidth, float cutHeight,
        int finalWidth, int finalHeight, List<RGB_Color> colorList, uint maxAlpha, bool rgbMaskFlag, int radius, int scale, float round,
        int dropShadow, int gaussian, double xScale, double yScale, double longitude, double latitude,
        double upperLeftTieWidth,
        double upperLeftTieHeight, bool enableSmoothing, string tempFolderName, bool keepBorders)
        {
            // PreProcess has already cropped, scaled and applied transparency, so smoothing only
            // ever sees the final-size image.
            var scaleImage = PreProcess(imageFileName, lowerLeftX, lowerLeftY, cutWidth, cutHeight, finalWidth, finalHeight, colorList, tempFolderName);

            var pixels = scaleImage.Width * scaleImage.Height;

            BitmapData bitmapData;
            // This locks the bitmap and keeps it locked until UnlockBits below; bitmapData must
            // stay alive until then. When keepBorders is true, border pixels are zeroed here and
            // their indexes are stored in Locations.
            var scanlines = PrepareBorders(scaleImage, pixels, out bitmapData, keepBorders);

            var fluffedScanlines = AddFluff(scaleImage, scanlines, BUFFER_AMOUNT);
            // The smoother always runs and fills PrecipitationDetails. enableSmoothing only
            // decides whether its output replaces the padded pixels.
            fluffedScanlines = DoSmoothing(radius, scale, round, dropShadow, gaussian, scaleImage, fluffedScanlines, enableSmoothing, BUFFER_AMOUNT, out PrecipitationDetails);

            // This copies the inner region back into the unpadded scanlines array. The border
            // indexes in Locations refer to that unpadded layout, so this must happen before
            // PutBackBorders.
            RemoveFluff(scaleImage, scanlines, BUFFER_AMOUNT, fluffedScanlines);

            // Borders are written back after smoothing, so they keep one solid color and are not
            // blurred. Every matched border color comes back as KNOWN_PGM_BORDER_COLOR.
            PutBackBorders(keepBorders, scanlines, Locations);

            CopyBackToBitmap(pixels, bitmapData, scanlines);
            // Unlock only after the copy-back, or the pixel changes never reach the bitmap.
            scaleImage.UnlockBits(bitmapData);

            var tempfilename = GeoReferenceFileMerc(xScale, yScale, longitude, latitude, upperLeftTieWidth, upperLeftTieHeight, tempFolderName, scaleImage);

            // File.Delete does nothing when the file is absent. File.Move would fail if the target
            // still existed.
            File.Delete(outputFileName);
            File.Move(tempfilename, outputFileName);

            scaleImage.Dispose();            
        }

        /// <summary>
        /// Make room around boundaries for smoothing algorithm
        /// </summary>
        /// <param name="scaleImage"></param>
        /// <param name="scanlines"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public int[] AddFluff(Bitmap scaleImage, int[] scanlines, int buffer)
        {
            // A padded row is width + 2*buffer long. Each source row starts buffer rows down and
            // buffer columns in, and the padding stays zero.
            var fluffed = new int[(scaleImage.Width + buffer * 2) * (scaleImage.Height + buffer * 2)];
            int width = scaleImage.Width;
            // Skip the top padding rows. With width 200 and buffer 30, that is 30*260 = 7800.
            int xOffset = buffer * (width + buffer * 2);
            for (int i = 0; i < scaleImage.Height; i++)
            {                
                xOffset += buffer;
                // Copy the existing row
                var temprow = new int[width];
                Array.Copy(scanlines, i * scaleImage.Width, temprow, 0, width);
                // Copy it back with the new offsets     
                Array.Copy(temprow, 0, fluffed, xOffset, width);
                // Step past the row and its right padding. The next loop iteration then adds the
                // next row's left padding.
                xOffset += width + buffer;
            }
            return fluffed;
        }

        /// <summary>
        /// Get space back for writing out
        /// </summary>
        /// <param name="scaleImage"></param>
        /// <param name="scanlines"></param>
        /// <param name="buffer"></param>
        /// <param name="fluffedScanlines"></param>
        public void RemoveFluff(Bitmap scaleImage, int[] scanlines, int buffer, int[] fluffedScanlines)
        {
            int width = scaleImage.Width;
            // Uses the same offset walk as AddFluff, so the region read back is exactly the one
            // written.
            int xOffset = buffer * (width + buffer * 2);
            var row = new int[width];
            for (int i = 0; i < scaleImage.Height; i++)
            {
                xOffset += buffer;
                Array.Copy(fluffedScanlines, xOffset, row, 0, width);
                Array.Copy(row, 0, scanlines, width * i, width);
                xOffset += width + buffer;
            }
        }

        /// <summary>
        /// Write the scan data back to the scale image
        /// </summary>
        /// <param name="pixels"></param>
        /// <param name="bitmapData"></param>
        /// <param name="scanlines"></param>
        void CopyBackToBitmap(int pixels, BitmapData bitmapData, int[] scanlines)
        {
            // Assumes one int per pixel and no stride padding. That holds for 32bpp images, whose
            // stride equals width*4.
            Marshal.Copy(scanlines, 0, bitmapData.Scan0, pixels);
        }

        private unsafe int[] DoSmoothing(int radius, int scale, float round, int dropShadow, int gaussian, Image scaleImage, int[] scanlines, bool doSmoothing, int buffer, out PrecipitationDetail[] precipitationDetails)
        {            
            // Width, height and parameters are cast to short, so the padded sizes must stay within
            // 32767.
            using (var smoother = new imagesmooth2.SmoothImage(scanlines, (short)(scaleImage.Width + buffer * 2), 
                (short)(scaleImage.Height + buffer * 2), (short)radius, (short)scale, round, (short)dropShadow, (short)gaussian, true))
            {
                byte* outputPointer = smoother.ProcessImage();
                // Results are read for enum values 0 to 4 of PrecipitationTypes, so this relies on
                // that enum having those five consecutive values.
                precipitationDetails = new PrecipitationDetail[5];
                for (int smoothpixelcounter = 0; smoothpixelcounter < precipitationDetails.Length; smoothpixelcounter++)
                {
                    precipitationDetails[smoothpixelcounter].Score = smoother.GetPrecipitationScore((imagesmooth2.PrecipitationTypes)smoothpixelcounter);
                    precipitationDetails[smoothpixelcounter].Density = smoother.GetPrecipitationDensity((imagesmooth2.PrecipitationTypes)smoothpixelcounter);
                    precipitationDetails[smoothpixelcounter].Name = Enum.GetName(typeof(imagesmooth2.PrecipitationTypes), (imagesmooth2.PrecipitationTypes)smoothpixelcounter);
                    Log.Debug("RadarImageDetails: " + precipitationDetails[smoothpixelcounter], new object[] { });
                }

                // The output pointer is only read while the smoother is undisposed, so this copy
                // has to stay inside the using block.
                if (doSmoothing)
                    Marshal.Copy(new IntPtr(outputPointer), scanlines, 0, (scaleImage.Width + buffer * 2) * (scaleImage.Height + buffer * 2));
            }
            return scanlines;
        }
    }
}
