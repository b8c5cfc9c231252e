/*
 * Cuts a geo-referenced region out of a full image and writes it as a resized, recoloured output
 * image, using a radar or a satellite processing pipeline depending on the image type. Process
 * casts its argument to ImageCutterParams and calls Init. Init fills every instance field: the cut
 * rectangle in pixels, the target size, the colour lists, the smoothing range, the scales and a
 * tie point. Process then hands those fields to the pipeline, so Init must run first. For radar
 * images it also builds an XML record holding a key, an expiry time and per-category precipitation
 * score and density, and stores it through the data access layer.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using SELREFEN.SE.Util;
using SELREFEN.SE.Util.MapTools;
using SELREFEN.SE.Util.Image.Util;
using SELREFEN.SE.GDIImageUtil;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Util.ImageConfig 
{
  public class OnDemandImageCutter 
  {
    private double geoCoordinateLong;
    private double geoCoordinateLat;
    private double tieWidthDistance;
    private double tieHeightDistance;

    private float lowerLeftX;
    private float lowerLeftY;
    private float cutWidth;
    private float cutHeight;

    private int finalWidth;
    private int finalHeight;

    private ImageCutterParams.IMAGE_TYPE imageType;

    private List<RGB_Color> radarColorList;
    private List<RGB_Color> satelliteColorList;

    private uint maxAlphaLevel;

    private bool rgbMaskFlag;
    private string inputImageFileName;
    private string outputFileName;
    private double x_scale;
    private double y_scale;

    private Range r;
    
    #region Public Methods
    public OnDemandImageCutter()
    {
    }
 
    public void Process(object settingsParameter)
    {
      // If the argument is not an ImageCutterParams, the cast throws InvalidCastException here,
      // before any directory or file work starts.
      var icParams = (ImageCutterParams)settingsParameter;

      Init(icParams);

      Log.Info("Starting processing of image {0}", outputFileName);
      switch (imageType)
      {
        case ImageCutterParams.IMAGE_TYPE.RADAR:
          {
            var gdiFull = new GDIRadarFullSteps();

            // Only the radar pipeline receives the smoothing values from r and the Config
            // smoothing and border flags. Its last path argument is an ImageCut folder under
            // Config.VolatileRoot.
            gdiFull.Process(inputImageFileName, outputFileName, lowerLeftX, lowerLeftY, cutWidth, cutHeight
              , finalWidth, finalHeight
              , radarColorList, maxAlphaLevel, rgbMaskFlag
              , r.Radius, r.Scale, (float)r.Round, r.DropShadow, r.Gaussian
              , x_scale, y_scale, geoCoordinateLong, geoCoordinateLat, tieWidthDistance, tieHeightDistance, Config.EnableSmoothing,Path.Combine(Config.VolatileRoot,"ImageCut"), Config.SaveBorders);

            // Any failure while building or storing the details record is logged and swallowed.
            // The image written above stays, and Process still reaches its finish log.
            try
            {
              XmlDocument doc = new XmlDocument();
              XmlElement radarImageDetailsElem = XmlUtil.CreateElement(doc, "RadarImageDetails");
              // For example, Type "Radar", Area "East" and output "out/Img_01.png" give the key
              // "radar.east.img_01".
              var key = (icParams.ImageSequenceDef.Type + "." + icParams.ImageSequenceDef.Area + "." + Path.GetFileNameWithoutExtension(outputFileName)).ToLower();
              Log.Debug("Building RadarImageDetails - Key " + key);
              XmlUtil.CreateElement(doc, radarImageDetailsElem, "Key", key);

              // Interval times MaxImages is used as seconds. For example, 300 × 12 = 3600, so the
              // expiry is one hour after the local time now.
              int finalImageLiveDuration = icParams.ImageSequenceDef.Interval*icParams.ImageSequenceDef.MaxImages;
              XmlUtil.CreateElement(doc, radarImageDetailsElem, "ExpirationDate", DateTime.Now.AddSeconds(finalImageLiveDuration).ToString("yyyyMMddHHmmss"));

              XmlElement precipitationElem = XmlUtil.CreateElement(doc, radarImageDetailsElem, "Precipitation");

              // The pipeline is cast to GDIFullProcessor to read PrecipitationDetails. Each detail
              // adds two attributes, its Name followed by "Score" and by "Density".
              foreach (var precipitationDetail in ((GDIFullProcessor)gdiFull).PrecipitationDetails)
                {
                  XmlUtil.CreateAttribute(doc, precipitationElem, precipitationDetail.Name + "Score", precipitationDetail.Score);
                  XmlUtil.CreateAttribute(doc, precipitationElem, precipitationDetail.Name + "Density", precipitationDetail.Density);
                }

              var dataAccessLayer = new DataAccessLayer();
              dataAccessLayer.Store(doc);
            }
            catch (Exception ex)
            {
              Log.Error("Building RadarImageDetails - " + ex.Message);
            }
            break;
          }
        // RADSAT and SATELLITE share the satellite pipeline, which gets no smoothing parameters.
        case ImageCutterParams.IMAGE_TYPE.RADSAT:
        case ImageCutterParams.IMAGE_TYPE.SATELLITE:
          {
            var gdiFull = new GDISatelliteFullSteps();
            gdiFull.Process(inputImageFileName, outputFileName, lowerLeftX, lowerLeftY, cutWidth, cutHeight
              , finalWidth, finalHeight
              , satelliteColorList, maxAlphaLevel, rgbMaskFlag
              , x_scale, y_scale, geoCoordinateLong, geoCoordinateLat, tieWidthDistance, tieHeightDistance, Path.Combine(Config.VolatileRoot,"ImageCut"));
          }
          break;
        default:
          // This is reached only after Init has run, so the output directory may already have been
          // created.
          throw new Exception("Unknown image type");
      }

      Log.Info("Finished processing image {0}", outputFileName);
    }
    #endregion

    #region Private Methods

    private void Init(ImageCutterParams icParams)
    {
      rgbMaskFlag = false;
      // 255 is the largest value a byte alpha can hold.
      maxAlphaLevel = 255;

      finalWidth = icParams.FinalWidthPixels;
      finalHeight = icParams.FinalHeightPixels;
      inputImageFileName = icParams.ImageFileName;
      outputFileName = icParams.OutputFileName;
      imageType = icParams.ImageType;

      // A ratio of zero is treated as unset and replaced by the final pixel ratio; for example,
      // 800×600 gives 1.333. The float cast avoids integer division. The value is written back
      // into the caller's params object.
      if (icParams.OnScreenWHRatio == 0)
      {
        icParams.OnScreenWHRatio = (float)finalWidth/finalHeight;
      }


      string parentDict = Path.GetDirectoryName(icParams.OutputFileName);
      if (!Directory.Exists(parentDict))
      {
        Directory.CreateDirectory(parentDict);
      }

      // The radar list ends with two entries, grey levels 0 and 20. The satellite list holds only
      // level 0.
      radarColorList = new List<RGB_Color>();


      RGB_Color rgbRadarTransparent = new RGB_Color();
      
      {
        var precipLevelTransparent = 0;
        rgbRadarTransparent.R = rgbRadarTransparent.G = rgbRadarTransparent.B = (byte)precipLevelTransparent;
        radarColorList.Add(rgbRadarTransparent);
      }

     
      RGB_Color rgbSatTransparent = new RGB_Color();
      {
        var precipLevelTransparent = 20; // Was 24, but it was too dark grey. We found 20 worked better in IE
        rgbSatTransparent.R = rgbSatTransparent.G = rgbSatTransparent.B = (byte)precipLevelTransparent;
        radarColorList.Add(rgbSatTransparent);
      }

      satelliteColorList = new List<RGB_Color>();
      RGB_Color rgbSatelliteTransparent = new RGB_Color();
      {
        var precipLevelTransparent = 0;
        rgbSatelliteTransparent.R = rgbSatelliteTransparent.G = rgbSatelliteTransparent.B = (byte)precipLevelTransparent;
        satelliteColorList.Add(rgbSatelliteTransparent);
      }

     

      // The smoothing configuration is read from disk on every call. The range is chosen by the
      // requested horizontal distance.
      var config = SETools.DeserializeObject<SmoothConfig>(Path.Combine(Config.ManagedConfigRoot, "SmoothConfig.xml"));
      r = config.GetParamsForRange(icParams.HorizontalDistance);
     

      // Maps the full image's geographic corners onto pixels running from (0,0) to
      // (FullImageWidth, FullImageHeight).
      var mapTranslation = new MercatorMapTranslation(
                            new MapPoint(icParams.FullImageLowerLeftLong, icParams.FullImageLowerLeftLat)
                           , new MapPoint(icParams.FullImageUpperRightLong, icParams.FullImageUpperRightLat)
                           , new MapPoint(0, 0)
                           , new PixelPoint(0, 0)
                           , new PixelPoint(icParams.FullImageWidth, icParams.FullImageHeight)
                            );

      // PerformCut          
      var mapCut = MapTool.PerformCut("Mercator",
                                   new MapPoint(icParams.CenterPointLong, icParams.CenterPointLat),
                                   icParams.HorizontalDistance,
                                   icParams.OnScreenWHRatio);

      // MapTranslate
      var pixelPoint1 = mapTranslation.MapToPixel(new MapPoint(mapCut.LowerLeft.Longitude, mapCut.UpperRight.Latitude));
      // The corners are 1 upper-left, 2 upper-right, 3 lower-left and 4 lower-right. Each Y is
      // divided by VerticalAdjustment before use.
      pixelPoint1.Y = pixelPoint1.Y / icParams.VerticalAdjustment;
      var pixelPoint2 = mapTranslation.MapToPixel(new MapPoint(mapCut.UpperRight.Longitude, mapCut.UpperRight.Latitude));
      pixelPoint2.Y = pixelPoint2.Y / icParams.VerticalAdjustment;
      var pixelPoint3 = mapTranslation.MapToPixel(new MapPoint(mapCut.LowerLeft.Longitude, mapCut.LowerLeft.Latitude));
      pixelPoint3.Y = pixelPoint3.Y / icParams.VerticalAdjustment;
      var pixelPoint4 = mapTranslation.MapToPixel(new MapPoint(mapCut.UpperRight.Longitude, mapCut.LowerLeft.Latitude));
      pixelPoint4.Y = pixelPoint4.Y / icParams.VerticalAdjustment;

      // coordinates retrieval in case we need them for the final image
      var geoCoordinatesPoint = new MapPoint(mapCut.LowerLeft.Longitude, mapCut.UpperRight.Latitude);
      // The upper-left corner of the cut is kept as the geographic reference for the output image.
      geoCoordinateLong = geoCoordinatesPoint.Longitude;
      geoCoordinateLat = geoCoordinatesPoint.Latitude;

      // Gives metres per output pixel: the cut's longitude span is converted to metres at the
      // upper latitude and divided by the final width. For example, 200000 m over 800 px is 250 m
      // per pixel.
      x_scale = MapTool.LongDegreesToMeters(geoCoordinatesPoint.Latitude, Math.Abs(mapCut.UpperRight.Longitude - mapCut.LowerLeft.Longitude)) / icParams.FinalWidthPixels;
      var imagesRatio = (double)finalWidth / finalHeight;
      // When the final ratio equals the on-screen ratio, which is the case when Init filled in the
      // default, y_scale equals x_scale. For example, 800×600 shown at a ratio of 1.0 makes
      // y_scale 1.333 × x_scale.
      y_scale = imagesRatio / icParams.OnScreenWHRatio * x_scale;

      // coordinates displacement in case we have to correct the final image
      var tiePointmapTranslation = new MercatorMapTranslation(geoCoordinatesPoint);
      // The translation is built from the same point it then converts, and the resulting pixel X
      // and Y are kept as the tie distances.
      var distancePixel = tiePointmapTranslation.MapToPixel(geoCoordinatesPoint);
      tieWidthDistance = distancePixel.X;
      tieHeightDistance = distancePixel.Y;


      lowerLeftX = (float)pixelPoint3.X;
      lowerLeftY = (float)pixelPoint3.Y;
      // The width is taken along the upper edge. The height is the upper Y minus the lower Y, so
      // it is positive only when the upper latitude maps to the larger Y.
      cutWidth = (float)pixelPoint2.X - (float)pixelPoint1.X;
      cutHeight = (float)pixelPoint1.Y - (float)pixelPoint3.Y;           

      // Rejects only cuts that do not overlap the image at all; partial overlap passes. For
      // example, with a width of 1000, lowerLeftX -50 and cutWidth 100 reach x = 50 and are
      // accepted.
      if (lowerLeftX >= icParams.FullImageWidth || lowerLeftX + cutWidth <= 0 || lowerLeftY >= icParams.FullImageHeight || lowerLeftY + cutHeight <= 0)
      {
        throw new Exception(string.Format("Map area of {0} lies outside the image {1}", outputFileName, inputImageFileName));
      }
    }

    #endregion
  }
}
