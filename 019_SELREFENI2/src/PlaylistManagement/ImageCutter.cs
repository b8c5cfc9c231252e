/*
 * Cuts sub-images out of full-size weather images for each map data reference, queuing one
 * OnDemandImageCutter job per output file on an SEThreadPool created with Config.MaxImageCuts.
 * CutImages first asks the native imagesmooth2 routine whether the color values changed. If they
 * did, every Radar image is recut even when its output exists; otherwise only missing outputs are
 * cut. Each job's parameters come from the DataRef's image-sequence definition, its map size and
 * ratio, and a center point that ConvertCenterPoint parses from the resolved key. An
 * OutOfMemoryException ends the process with exit code 1 after Log.AsyncWaitTillDone(1000).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using SELREFEN.I2.Util.ImageConfig;
using SELREFEN.Util.Logging;
using SELREFEN.I2.Util;
using SELREFEN.SE.Util;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SELREFEN.I2.PlaylistManagement {
   internal class ImageCutter {

      [DllImport("user32.dll", EntryPoint = "loadColorValuesIfChanged", SetLastError = true)]
      private static extern int loadColorValuesWhenChanged();

      /// <summary>
      /// Returns true if the ColorValues.xml file has changed.
      /// Puts the new values into memory so that the image cutter will use the latest values.
      /// </summary>
      /// <returns></returns>
      public static bool loadColorValuesIfChanged() {
         // Update the values in the ColorConversion.h which are from ColorValues.xml
         bool newColorValues = false;
         try {
            // A negative status is an error, 1 means new color values were loaded, and any other
            // value means unchanged.
            int status = imagesmooth2.SmoothImage.loadColorValuesIfChanged();
            Log.Debug("CheckForNewColorValues() newColorStatus - {0}", status);
            if(status < 0) {
               string errorMsg;
               int win32Err = Marshal.GetLastWin32Error();
               // A Win32 error code is preferred when one is set; otherwise the negative status is
               // translated through the XML error table.
               if(win32Err > 0) {
                  Win32Exception winErr = new Win32Exception(Marshal.GetLastWin32Error());
                  errorMsg = winErr.Message;
               } else {
                  errorMsg = ConvertColorValuesErrorIdToString(status);
               }
               Log.Error("CheckForNewColorValues() ColorValues.xml Error: {0}", errorMsg);
            } else if(status == 1) {
               newColorValues = true;
            }

         } catch(Exception exc) {
            Log.Error("CheckForNewColorValues() Caught Error: {0}", exc.Message);
         }
         Log.Debug("Precipitation Color Values {0} changed.", newColorValues ? "have" : "have not");
         // Errors and exceptions both yield false, so a failed check never forces radar images to
         // be recut.
         return newColorValues;
      }

      private static string ConvertColorValuesErrorIdToString(int errorCode) {
         string[] strArray = {
                 "XML_SUCCESS",                          // 0
                // System errors
                "XML_NO_ATTRIBUTE",                     // -1
                "XML_WRONG_ATTRIBUTE_TYPE",             // -2
                // File errors
                "XML_ERROR_FILE_NOT_FOUND",             // -3
                "XML_ERROR_FILE_COULD_NOT_BE_OPENED",   // -4
                "XML_ERROR_FILE_READ_ERROR",            // -5
                "XML_ERROR_ELEMENT_MISMATCH",           // -6
                "XML_ERROR_PARSING_ELEMENT",            // -7
                "XML_ERROR_PARSING_ATTRIBUTE",          // -8
                "XML_ERROR_IDENTIFYING_TAG",            // -9
                "XML_ERROR_PARSING_TEXT",               // -10
                "XML_ERROR_PARSING_CDATA",              // -11
                "XML_ERROR_PARSING_COMMENT",            // -12
                "XML_ERROR_PARSING_DECLARATION",        // -13
                "XML_ERROR_PARSING_UNKNOWN",            // -14
                "XML_ERROR_EMPTY_DOCUMENT",             // -15
                "XML_ERROR_MISMATCHED_ELEMENT",         // -16
                "XML_ERROR_PARSING",                    // -17
                // These occur in Variant, so they can be basically anything
                "XML_CAN_NOT_CONVERT_TEXT",             // -18
                "XML_NO_TEXT_NODE"                      // -19
               };

         // Only negative statuses reach here, so negating gives the table index: -3 becomes 3,
         // which is XML_ERROR_FILE_NOT_FOUND. Anything past -19, such as -20, returns "Unknown
         // Error number: 20".
         int index = errorCode * -1;
         if(index >= strArray.Length) {
            string str = "Unknown Error number: " + index;
            return str;
         }

         return strArray[index];
      }

      /// <summary>
      /// spawn off the image cutting in its own thread
      /// </summary>
      public static void CutImages(Dictionary<string, DataRef> mDict) {
         Log.Debug("CutImages() processing started.");

         Dictionary<string, string> images = new Dictionary<string, string>();
         try {
            using(SEThreadPool tp = new SEThreadPool(Config.MaxImageCuts)) {
               // load color values xml file - but only once
               bool newColorValues = loadColorValuesIfChanged();
               foreach(DataRef d in mDict.Values) {
                  // If the color values xml has changed, redo radar images so that they
                  //   have the latest colors
                  bool redoNoMatterWhatOtherwiseCheckIfNeeded = newColorValues && d.ImageSeq.Type == "Radar";
                  XmlNodeList nl = d.Data.SelectNodes("LocalImageSequence/Images/Image");
                  if(nl != null) {
                     foreach(XmlNode n in nl) {
                        // The path attribute names the output file, and its existence decides
                        // whether cutting is needed.
                        string imageFile = n.Attributes.GetNamedItem("path").InnerText;

                        // cut the image if it does not exist, or if the color values xml
                        // changed and it is a radar image
                        if(redoNoMatterWhatOtherwiseCheckIfNeeded || !File.Exists(imageFile)) {
                           // stretch image cutter parameters
                           ImageCutterParams para = new ImageCutterParams();
                           para.ImageSequenceDef = d.ImageSeq;

                           // get the full image filename
                           string fullImageFile = Path.Combine(
                              Path.Combine(Config.ImageRoot, d.SubType + "." + d.ImageSeq.Area),
                              Path.GetFileName(imageFile));
                           // The dictionary maps each full path to itself, so either branch sets
                           // ImageFileName to fullImageFile.
                           if(!images.ContainsKey(fullImageFile)) {
                              para.ImageFileName = fullImageFile;
                              images.Add(fullImageFile, fullImageFile);
                           } else {
                              para.ImageFileName = images[fullImageFile];
                           }
                           para.OutputFileName = imageFile;

                           // calculate the rest of the parameters
                           float[] centerPointTokens = ConvertCenterPoint(d.ResolvedKey);
                           para.CenterPointLong = centerPointTokens[0];
                           para.CenterPointLat = centerPointTokens[1];
                           para.HorizontalDistance = centerPointTokens[2];

                           para.FullImageLowerLeftLong = d.ImageSeq.LowerLeftLong;
                           para.FullImageLowerLeftLat = d.ImageSeq.LowerLeftLat;
                           para.FullImageUpperRightLong = d.ImageSeq.UpperRightLong;
                           para.FullImageUpperRightLat = d.ImageSeq.UpperRightLat;
                           para.FullImageWidth = d.ImageSeq.ImageWidth;
                           para.FullImageHeight = d.ImageSeq.ImageHeight;
                           para.OnScreenWHRatio = d.MapWHRatio;
                           para.FinalWidthPixels = d.MapWidth;
                           para.FinalHeightPixels = d.MapHeight;
                           para.VerticalAdjustment = d.ImageSeq.VerticalAdjustment;
                           // Types other than these three leave ImageType at its default value.
                           if(d.ImageSeq.Type == "Radar") {
                              para.ImageType = ImageCutterParams.IMAGE_TYPE.RADAR;
                           } else if(d.ImageSeq.Type == "SatRad") {
                              para.ImageType = ImageCutterParams.IMAGE_TYPE.RADSAT;
                           } else if(d.ImageSeq.Type == "Satellite") {
                              para.ImageType = ImageCutterParams.IMAGE_TYPE.SATELLITE;
                           }

                           // A new cutter is created per image, so each queued job uses its own
                           // instance and its own parameter object.
                           OnDemandImageCutter imageCutter = new OnDemandImageCutter();
                           tp.Add(imageCutter.Process, para);
                        } else {
                           Log.Debug("CutImages() processing not needed for {0}", imageFile);
                        }

                     }
                  }
               }
            }
         } catch(OutOfMemoryException om) {
            // The exit happens inside the catch, so the statements after it are reached only if
            // Environment.Exit returns.
            Log.Error("Exiting due to out of memory during map cutting", om);
            Log.AsyncWaitTillDone(1000);
            Environment.Exit(1);
            Log.Error("Failed to exit", om);
            throw;
         } catch(Exception exc) {
            Log.Error(String.Format("Error cutting maps - {0}", exc.Message), exc);
            // Exceptions stored as values in exc.Data are each logged. Any OutOfMemoryException
            // among them also exits the process.
            foreach(System.Collections.DictionaryEntry v in exc.Data) {
               Exception e = v.Value as Exception;
               if(e != null) {
                  Log.Error(String.Format("Error cutting maps - {0}", e.Message), e);
                  if(e is OutOfMemoryException) {
                     Log.Error("Exiting due to out of memory during map cutting", e);
                     Log.AsyncWaitTillDone(1000);
                     Environment.Exit(1);
                     Log.Error("Failed to exit");
                     throw e;
                  }
               }
            }
         }
         Log.Debug("CutImages() processing completed.");
      }

      /// <summary>
      /// Expects three dash-separated tokens: longitude with E or W, latitude with N or S, then
      /// distance. For example, "W97.5-N32.8-300" gives -97.5, 32.8 and 300, because W and S become
      /// a minus sign while E and N become a space that float.Parse accepts.
      /// </summary>
      public static float[] ConvertCenterPoint(string centerPoint) {
         float[] centerPointTokens = new float[3];
         if(centerPoint != null) {
            string[] tokens = centerPoint.Split('-');
            tokens[0] = tokens[0].Replace('W', '-');
            tokens[0] = tokens[0].Replace('E', ' ');
            centerPointTokens[0] = float.Parse(tokens[0]);
            tokens[1] = tokens[1].Replace('N', ' ');
            tokens[1] = tokens[1].Replace('S', '-');
            centerPointTokens[1] = float.Parse(tokens[1]);
            centerPointTokens[2] = float.Parse(tokens[2]);
         }
         return centerPointTokens;
      }
   }

}
