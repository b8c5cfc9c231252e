// Stand-in for FreeImage.NET (outside code that NuGet does not serve): only the FreeImageAPI
// members that SELREFEN.SE.GDIImageUtil calls. A FIBITMAP holds a copy of a System.Drawing bitmap
// and the GeoTIFF tags set through MDM_GEOTIFF; Save writes it as an RGBA TIFF with those tags
// through BitMiracle.LibTiff.NET.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using FreeImageAPI.Metadata;

namespace FreeImageAPI
{
    public enum FREE_IMAGE_FORMAT { FIF_TIFF }

    public struct FIBITMAP
    {
        internal Bitmap Bitmap;
        /// <summary>Tags set through the metadata models, written by Save.</summary>
        internal Dictionary<TiffTag, object[]> Tags;
    }

    public static class FreeImage
    {
        /// <summary>
        /// LibTiff knows the GeoTIFF tags by name only: their field info is merged into each TIFF.
        /// </summary>
        private static readonly TiffFieldInfo[] geoTiffFields =
        {
            new TiffFieldInfo(TiffTag.GEOTIFF_MODELPIXELSCALETAG, TiffFieldInfo.Variable, TiffFieldInfo.Variable, TiffType.DOUBLE, FieldBit.Custom, true, true, "ModelPixelScale"),
            new TiffFieldInfo(TiffTag.GEOTIFF_MODELTIEPOINTTAG, TiffFieldInfo.Variable, TiffFieldInfo.Variable, TiffType.DOUBLE, FieldBit.Custom, true, true, "ModelTiePoint"),
            new TiffFieldInfo(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG, TiffFieldInfo.Variable, TiffFieldInfo.Variable, TiffType.SHORT, FieldBit.Custom, true, true, "GeoKeyDirectory"),
            new TiffFieldInfo(TiffTag.GEOTIFF_GEODOUBLEPARAMSTAG, TiffFieldInfo.Variable, TiffFieldInfo.Variable, TiffType.DOUBLE, FieldBit.Custom, true, true, "GeoDoubleParams"),
            new TiffFieldInfo(TiffTag.GEOTIFF_GEOASCIIPARAMSTAG, TiffFieldInfo.Variable, TiffFieldInfo.Variable, TiffType.ASCII, FieldBit.Custom, true, false, "GeoASCIIParams"),
        };

        private static Tiff.TiffExtendProc parentExtender = Tiff.SetTagExtender(tiff =>
        {
            tiff.MergeFieldInfo(geoTiffFields, geoTiffFields.Length);
            parentExtender?.Invoke(tiff);
        });

        public static FIBITMAP CreateFromBitmap(Bitmap bitmap)
        {
            return new FIBITMAP { Bitmap = (Bitmap)bitmap.Clone(), Tags = new Dictionary<TiffTag, object[]>() };
        }

        public static bool Save(FREE_IMAGE_FORMAT type, FIBITMAP dib, string filename, int flags)
        {
            int width = dib.Bitmap.Width, height = dib.Bitmap.Height;
            var data = dib.Bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                using (Tiff tiff = Tiff.Open(filename, "w"))
                {
                    if (tiff == null)
                        return false;
                    tiff.SetField(TiffTag.IMAGEWIDTH, width);
                    tiff.SetField(TiffTag.IMAGELENGTH, height);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, 4);
                    tiff.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
                    tiff.SetField(TiffTag.ROWSPERSTRIP, height);
                    foreach (var tag in dib.Tags)
                        tiff.SetField(tag.Key, tag.Value);

                    // GDI+ keeps a pixel as B, G, R, A bytes; the TIFF wants R, G, B, A.
                    var row = new byte[width * 4];
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                        for (int x = 0; x < row.Length; x += 4)
                        {
                            byte blue = row[x];
                            row[x] = row[x + 2];
                            row[x + 2] = blue;
                        }
                        if (!tiff.WriteScanline(row, y))
                            return false;
                    }
                    return tiff.WriteDirectory();
                }
            }
            finally
            {
                dib.Bitmap.UnlockBits(data);
            }
        }

        public static void Unload(FIBITMAP dib)
        {
            dib.Bitmap.Dispose();
        }
    }
}

namespace FreeImageAPI.Metadata
{
    /// <summary>
    /// The GeoTIFF tags of one bitmap, written with it by FreeImage.Save.
    /// </summary>
    public class MDM_GEOTIFF
    {
        private Dictionary<TiffTag, object[]> tags;

        public MDM_GEOTIFF(FIBITMAP dib)
        {
            tags = dib.Tags;
        }

        public ushort[] GeoKeyDirectory { set { tags[TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG] = new object[] { value.Length, value }; } }
        public double[] ModelPixelScale { set { tags[TiffTag.GEOTIFF_MODELPIXELSCALETAG] = new object[] { value.Length, value }; } }
        public double[] ModelTiePoints { set { tags[TiffTag.GEOTIFF_MODELTIEPOINTTAG] = new object[] { value.Length, value }; } }
        public double[] GeoDoubleParams { set { tags[TiffTag.GEOTIFF_GEODOUBLEPARAMSTAG] = new object[] { value.Length, value }; } }
        public string GeoASCIIParams { set { tags[TiffTag.GEOTIFF_GEOASCIIPARAMSTAG] = new object[] { value }; } }
    }
}
