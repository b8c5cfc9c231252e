using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using FreeImageAPI;
using FreeImageAPI.Metadata;
using SELREFEN.SE.Util.Image.Util;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.GDIImageUtil
{
    /// <summary>
    ///  Give a satellite  or radar file, some inputs about color scaling and smoothing, to produce a geo-referenced file that the Image Transformation web server can consume
    /// </summary>
    public class GDIFullProcessor
    {
        /// <summary>
        /// PrepareBorders blanks any pixel in one of these ARGB colors, all fully opaque. Each is
        /// later restored as the first entry.
        /// </summary>
        protected uint[] BorderColors = { 0xFFBE4696, 0xFFEB82D7, 0xFFFF40FF, 0xFFFF3300, 0xFF0033FF, 0xFFFF00FF };

        private const uint KNOWN_PGM_BORDER_COLOR = 0xFFBE4696;

        /// <summary>
        /// Filled by the radar Process on every run and left unset by the satellite path.
        /// </summary>
        public PrecipitationDetail[] PrecipitationDetails;

        /// <summary>
        /// Holds pixel indexes into the unpadded scanlines. It is only assigned when keepBorders is
        /// true.
        /// </summary>
        protected List<int> Locations;

        #region GeoTIFF Definitions
        //GeoTIFF Configuration Constants
        private const int GtModelTypeGeoKey = 1024; //ModelTypeGeoKey - (Fixed Length 1)
        private const int GtRasterTypeGeoKey = 1025; //ModelRasterGeoKey - (Fixed Length 1)
        private const int GtCitationGeoKey = 1026; //ModelCitationGeoKey - (Variable Length)

        //Geographic Coordinate System Parameter Keys
        private const int GeographicTypeGeoKey = 2048; //GeographicTypeGeoKey - (Fixed Length 1)
        private const int GeogCitationGeoKey = 2049; //GeogCitationsGeoKey - (Variable Length)
        private const int GeogGeodeticDatumGeoKey = 2050; //GeogGeodeticDatumGeoKey - (Fixed Length 1)
        private const int GeogLinearUnitsGeoKey = 2052; //GeogLinearUnitsGeoKey - (Fixed Length 1)
        private const int GeogAngularUnitsGeoKey = 2054; //GeogAngularUnitsGeoKey - (Fixed Length 1)
        private const int GeogEllipsoidGeoKey = 2056; //GeogEllipsoidGeoKey - (Fixed Length 1)           
        private const int GeogSemiMajorAxisGeoKey = 2057; //GeogSemiMajorAxisGeoKey - (Fixed Length 1)
        private const int GeogSemiMinorAxisGeoKey = 2058; //GeogSemiMinorAxisGeoKey - (Fixed Length 1)

        //Projected Coordinate System Parameter Keys
        private const int ProjCoordTransGeoKey = 3075;//ProjCoordTransGeoKey - (Fixed Length 1)
        // ReSharper disable once InconsistentNaming
        private const int ProjFalseEastingGeoKey = 3082;//ProjFalseEastingGeoKey - (Fixed Length 1)
        private const int ProjFalseNorthingGeoKey = 3083;//ProjFalseNorthingGeoKey - (Fixed Length 1)
        private const int ProjCenterLongGeoKey = 3088;//ProjCenterLongGeoKey - (Fixed Length 1)
        private const int ProjCenterLatGeoKey = 3089;//ProjCenterLatGeoKey - (Fixed Length 1)

        //Geo TIFF TYPES
        private const int Short = 0;
        private const int Double = 34736;
        private const int Ascii = 34737;
        #endregion

        public struct PrecipitationDetail
        {
            public uint Score;
            public uint Density;
            public string Name;

            public override string ToString()
            {
                return Name + ": Score = " + Score + ", Density = " + Density;
            }
        }

        /// <summary>
        /// Wrapper for everything necessary up to running the smoothing
        /// </summary>
        /// <param name="imageFileName"></param>
        /// <param name="finalWidth"></param>
        /// <param name="finalHeight"></param>
        /// <param name="cutWidth"></param>
        /// <param name="cutHeight"></param>
        /// <param name="lowerLeftX"></param>
        /// <param name="lowerLeftY"></param>
        /// <param name="colorList"></param>
        /// <param name="tempFolderName"> </param>
        /// <returns></returns>
        /// Pre Process Crop,Scaling Make Color Transparent
        protected Bitmap PreProcess(string imageFileName, float lowerLeftX, float lowerLeftY, float cutWidth, float cutHeight, int finalWidth, int finalHeight, List<RGB_Color> colorList, string tempFolderName)
        {
            if (!Directory.Exists(tempFolderName))
            {
                Directory.CreateDirectory(tempFolderName);
            }
            Bitmap bmp;

            // The source file is disposed right after cropping, because Image.FromFile keeps the
            // file locked while the image is alive.
            using (var imageFile = (Bitmap)Image.FromFile(imageFileName))
            {
                bmp = CropScaleImage(imageFile, lowerLeftX, lowerLeftY, cutWidth, cutHeight, finalWidth, finalHeight);
            }

            // Transparency is applied after scaling, so it matches the scaled pixel colors.
            // Nearest-neighbour scaling keeps those colors exact.
            MakeTransparent(colorList, bmp);
            
            return bmp;
        }
        protected string PreProcessString(string inputFileName, float lowerLeftX, float lowerLeftY, float cutWidth, float cutHeight, int finalWidth, int finalHeight, List<RGB_Color> colorList, string tempFolderName)
        {
            if (!Directory.Exists(tempFolderName))
            {
                Directory.CreateDirectory(tempFolderName);
            }
            using (var imageFile = (Bitmap)Image.FromFile(inputFileName))
            {
                using (var cropped = CropScaleImage(imageFile, lowerLeftX, lowerLeftY, cutWidth, cutHeight, finalWidth, finalHeight))
                {
                    MakeTransparent(colorList, cropped);
                    string tempFileName = Toolbox.GetTempFileName(tempFolderName, "SCALE_", ".tif");
                    cropped.Save(tempFileName, System.Drawing.Imaging.ImageFormat.Tiff);
                    return tempFileName;
                }
            }
        }

        /// <summary>
        /// Finds borders that match known colors, returns loctations in the array as we want to put our own border colors back in after smoothing
        /// </summary>
        /// <param name="scaleImage"></param>
        /// <param name="pixels"></param>
        /// <param name="bitmapData"></param>
        /// <param name="keepBorders"></param>
        /// <returns></returns>
        public int[] PrepareBorders(Bitmap scaleImage, int pixels, out BitmapData bitmapData, bool keepBorders)
        {
            var scanlines = GetScanlines(scaleImage, pixels, out bitmapData);
            if (keepBorders)
            {
                // Accounting for ~10% black border pixels
                Locations = new List<int>(scanlines.Length / 10);
                for (int scancounter = 0; scancounter < scanlines.Length; scancounter++)
                {
                    // Reinterprets the ARGB int so it can be compared with the uint color
                    // constants. An alpha of 0xFF makes the int negative.
                    uint value = (uint)scanlines[scancounter];
                    foreach (uint border in BorderColors)
                    {
                        if (value == border)
                        {
                            Locations.Add(scancounter);
                            // Zeroed so border pixels do not feed into the smoothing. The index is
                            // saved so the pixel can be restored later.
                            scanlines[scancounter] = 0;
                        }
                    }
                }
            }
            return scanlines;
        }

        /// <summary>
        /// Pull the scanlines out of the image so we can do real work on them
        /// </summary>
        /// <param name="scaleImage"></param>
        /// <param name="pixels"></param>
        /// <param name="bitmapData"></param>
        /// <returns></returns>
        private int[] GetScanlines(Bitmap scaleImage, int pixels, out BitmapData bitmapData)
        {
            var pbounds = new Rectangle(0, 0, scaleImage.Width, scaleImage.Height);
            // The lock is left open on purpose, and the caller must call UnlockBits. The native
            // pixel format is kept, so the int reads below assume 32 bits per pixel.
            bitmapData = scaleImage.LockBits(pbounds, ImageLockMode.ReadWrite, scaleImage.PixelFormat);
            var ptr = bitmapData.Scan0;
            var scanlines = new int[pixels];
            // Copies pixel count ints from Scan0. This is only correct when the stride is exactly
            // width*4.
            Marshal.Copy(ptr, scanlines, 0, pixels);
            return scanlines;
        }

        /// <summary>
        /// Restores our known border colors to an image
        /// </summary>
        /// <param name="keepBorders"></param>
        /// <param name="scanlines"></param>
        /// <param name="locations"></param>
        protected void PutBackBorders(bool keepBorders, int[] scanlines, List<int> locations)
        {
            if (keepBorders)
                foreach (int location in locations)
                {
                    // unchecked is needed because 0xFFBE4696 is above int.MaxValue as an unsigned
                    // constant.
                    scanlines[location] = unchecked((int)KNOWN_PGM_BORDER_COLOR);
                }
        }

        /// <summary>
        /// Crops and Scale the Image
        /// </summary>
        /// <param name="inputFile">Input Image File</param>
        /// <param name="lowerLeftX">Crop Parameter</param>
        /// <param name="lowerLeftY">Crop Parameter</param>
        /// <param name="cutWidth">Crop Parameter</param>
        /// <param name="cutHeight">Crop Parameter</param>
        /// <param name="finalWidth">Scale Width Parameter</param>
        /// <param name="finalHeight">Scale Height Parameter</param>
        /// <returns>Output Image</returns>
        private Bitmap CropScaleImage(Image inputFile, float lowerLeftX, float lowerLeftY, float cutWidth, float cutHeight,
            int finalWidth, int finalHeight)
        {
            // Converts a bottom-up Y origin into GDI's top-down origin. With height 1000,
            // lowerLeftY 100 and cutHeight 400, originY = 1000 - 501 = 499.
            float originY = inputFile.Height - (lowerLeftY + cutHeight + 1f);
            Rectangle outputBounds = new Rectangle(0, 0, finalWidth, finalHeight);
            // This default constructor creates a 32bpp ARGB bitmap, which the later int-per-pixel
            // copies rely on.
            Bitmap bmp = new Bitmap(finalWidth, finalHeight); //Create The Bitmap in Memory
            Log.Debug("Crop/Scaling Image Width {0} Height {1} LowerLeftX {2} OriginY {3} CutWidth {4} CutHeight {5}",
                finalWidth, finalHeight, lowerLeftX, originY, cutWidth, cutHeight);
            // Nearest neighbour creates no blended colors, so exact-color transparency and
            // border matching still work after scaling. libgdiplus blends in every interpolation
            // mode, so each output pixel copies the source pixel under its centre.
            BitmapData source = ((Bitmap)inputFile).LockBits(new Rectangle(0, 0, inputFile.Width, inputFile.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData target = bmp.LockBits(outputBounds, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < finalHeight; y++)
            {
                int sourceY = (int)Math.Floor(originY + (y + 0.5) * cutHeight / finalHeight);
                for (int x = 0; x < finalWidth; x++)
                {
                    int sourceX = (int)Math.Floor(lowerLeftX + (x + 0.5) * cutWidth / finalWidth);
                    bool inside = sourceX >= 0 && sourceX < inputFile.Width && sourceY >= 0 && sourceY < inputFile.Height;
                    Marshal.WriteInt32(target.Scan0, y * target.Stride + x * 4, inside ? Marshal.ReadInt32(source.Scan0, sourceY * source.Stride + sourceX * 4) : 0);
                }
            }
            bmp.UnlockBits(target);
            ((Bitmap)inputFile).UnlockBits(source);
            return bmp;
        }

        /// <summary>
        /// Make Element of the Image Color Transparent when the element matched the color in the colorlist
        /// </summary>
        /// <param name="colorList">Color List</param>
        /// <param name="scaleImage">Image to process for transparency</param>
        private void MakeTransparent(IEnumerable<RGB_Color> colorList, Bitmap scaleImage)
        {
            Color transColor;
            foreach (RGB_Color rgbcolor in colorList)
            {
                // Alpha defaults to 255, so only fully opaque pixels of this RGB are matched.
                transColor = Color.FromArgb((int)rgbcolor.R, (int)rgbcolor.G, (int)rgbcolor.B);
                scaleImage.MakeTransparent(transColor);
            }
        }

        //Get Encoder Info from the mime type string
        private ImageCodecInfo GetEncoderInfo(string type)
        {
            var encoderInfo = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo encoder in encoderInfo)
            {
                if (encoder.MimeType == type)
                {
                    return encoder;
                }
            }
            return null;
        }

        /// <summary>
        /// Add Geo Ref To Image and Save it TIFF with Different name
        /// </summary>
        /// <param name="xScale">GeoTIFF Required Parameter</param>
        /// <param name="yScale">GeoTIFF Required Parameter</param>
        /// <param name="longitude">GeoTIFF Required Parameter</param>
        /// <param name="latitude">GeoTIFF Required Parameter</param>
        /// <param name="upperLeftTieWidth">GeoTIFF Required Parameter</param>
        /// <param name="upperLeftTieHeight">GeoTIFF Required Parameter</param>
        /// <param name="tempFolderName"> </param>
        /// <param name="bmp">Input Scaled Image</param>
        /// <returns>New Scaled Filename that has Geo Ref in it</returns>
        public string GeoReferenceFileMerc(double xScale, double yScale, double longitude, double latitude,
         double upperLeftTieWidth, double upperLeftTieHeight, string tempFolderName, System.Drawing.Bitmap bmp)
        {
            FIBITMAP dib = FreeImage.CreateFromBitmap(bmp);
            try
            {
                // The header is version 1, revision 1.0, with 16 keys, matching the 16 entries
                // below. Each entry is key, location, count, value or offset. The ASCII entries
                // are offsets into GeoASCIIParams, 18 characters then 7. The Double entries index
                // GeoDoubleParams 0 to 5.
                ushort[] geokeysdir =
                {                    
                    1, 1, 0, 16,
                    GtModelTypeGeoKey, Short, 1, 1,
                    GtRasterTypeGeoKey, Short, 1, 1,
                    GtCitationGeoKey, Ascii, 18, 0, 
                    GeographicTypeGeoKey, Short, 1, 32767,
                    GeogCitationGeoKey, Ascii, 7, 18, 
                    GeogGeodeticDatumGeoKey, Short, 1, 32767,
                    GeogLinearUnitsGeoKey, Short, 1, 9001,
                    GeogAngularUnitsGeoKey, Short, 1, 9102,
                    GeogEllipsoidGeoKey, Short, 1, 7035,
                    GeogSemiMajorAxisGeoKey, Double, 1, 0,
                    GeogSemiMinorAxisGeoKey, Double, 1, 1,
                    ProjCoordTransGeoKey, Short,1 ,7,
                    ProjFalseEastingGeoKey,Double,1,2,
                    ProjFalseNorthingGeoKey,Double,1,3,
                    ProjCenterLongGeoKey,Double, 1, 4,
                    ProjCenterLatGeoKey,Double,1,5
                };

                var geodata = new MDM_GEOTIFF(dib);

                geodata.GeoKeyDirectory = geokeysdir;


                // The Y scale is stored as an absolute value, because the row direction comes from
                // the tie point and not from the scale's sign.
                geodata.ModelPixelScale = new double[] { xScale, Math.Abs(yScale), 0 }; //Pass The Width Scale and Height Scale

                // Pixel (0,0), the upper-left corner, is tied to the given map coordinates.
                geodata.ModelTiePoints = new double[]
                {
                    0, 0, 0, //I, J, K pixel
                    upperLeftTieWidth, upperLeftTieHeight, 0 //The Corresponding X,Y,Z location on the map
                };

                // The lengths must stay in step with the directory's ASCII counts and offsets: 18
                // characters at 0 and 7 at 18, with '|' ending each citation.
                geodata.GeoASCIIParams = "IntelliStar II HD|Sphere|";
                // Semi-major and semi-minor axes are equal, which makes this a sphere. Then come
                // false easting and northing of 0 and the center longitude and latitude.
                geodata.GeoDoubleParams = new double[] { 6378137, 6378137, 0, 0, longitude, latitude };

                var newFile = Toolbox.GetTempFileName(tempFolderName, "GEO_", ".tif");
                // The dib is unloaded in finally even if the save fails. The caller owns the
                // returned temp file.
                FreeImage.Save(FREE_IMAGE_FORMAT.FIF_TIFF, dib, newFile, 0);
                return newFile;
            }
            finally
            {
                FreeImage.Unload(dib);
            }
        }
    }
}
