namespace SELREFEN.I2.Util.ImageConfig
{
    using SELREFEN.I2.PlaylistManagement;
    /// <summary>
    /// Helper class to encapsulate arguments needed to create the image.
    /// </summary>
    public class ImageCutterParams
    {
        public string ImageFileName; 
        /// <summary>
        /// Only the file name is given here; the combination is built by the code that fills these
        /// fields.
        /// </summary>
        public string OutputFileName; //Output files always a combined name using Locid and alias, EX: ALM12_024332223_fhevwu.png
        public double CenterPointLong; 
        public double CenterPointLat;
        public double HorizontalDistance; 
        public double FullImageLowerLeftLong;
        public double FullImageLowerLeftLat; 
        public double FullImageUpperRightLong; 
        public double FullImageUpperRightLat;
        public int FullImageWidth; 
        public int FullImageHeight; 
        /// <summary>
        /// These are the pixel size of the cropped output, as opposed to FullImageWidth/Height of
        /// the source image.
        /// </summary>
        public int FinalWidthPixels;
        public int FinalHeightPixels; 
        public float OnScreenWHRatio; // COMM-2272: See I2Common.CppDataProtGenConfig.ImageConfig.OnScreenWHRatio
        public IMAGE_TYPE ImageType;
        public double distanceToUpperLeftX;
        public double distanceToUpperLeftY;
        public double VerticalAdjustment;
        public ImageSequenceDef ImageSequenceDef;

        /// <summary>
        /// The numeric values are fixed explicitly, so code that stores or compares the int form
        /// depends on them not shifting.
        /// </summary>
        public enum IMAGE_TYPE : int {
            RADAR = 0,
            RADSAT = 1,
            SATELLITE =2
        }
    }    
}
