/*
 * Builds source images and install trees and checks the image pipeline at several levels: playlist
 * generation cutting a map product's newest images, the Executioner process ending on a bad
 * source, the on-demand cutter writing GeoTIFFs whose size, georeference and pixels match a
 * Mercator source drawn with blocks at known places, and the native smoother's filling, rounding,
 * shadows, precipitation scores and colour reloading. Helpers draw ARGB grids, run the smoother
 * and read GeoTIFFs back into ARGB ints. Colours come from the tree's ColorValues.xml, so each
 * test starts from a fresh copy of the tree with Toolbox pointed at it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using BitMiracle.LibTiff.Classic;
using imagesmooth2;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.I2.Util.ImageConfig;
using SELREFEN.SE.Util.MapTools;
using SELREFEN.SE.Util.MapTools.Cuts;
using SELREFEN.Tests.I2;
using SELREFEN.Util;
using Xunit;

namespace SELREFEN.Tests.Images
{
    public class ImageCutterTests
    {
        // Colours of the shipped Managed/Config/ColorValues.xml
        private const int RainLevel1 = unchecked((int)0xFF02FD02), RainLevel2 = unchecked((int)0xFF008E00);
        /// <summary>
        /// ARGB ints with full alpha, in the same packing ReadTiff and the smoother's output use,
        /// so pixels compare directly with them.
        /// </summary>
        private const int RainLevel3 = unchecked((int)0xFFFDF802), RainLevel4 = unchecked((int)0xFFFD9500), SnowLevel3 = unchecked((int)0xFF2060D0);

        /// <summary>
        /// Mercator y in radians for a latitude in degrees, ln(tan(π/4 + φ/2)), where lat·π/360 is
        /// φ/2; for 30 it is about 0.5493, for 40 about 0.7628.
        /// </summary>
        private static double Merc(double lat)
        {
            return Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360));
        }

        private static string NewInstall()
        {
            string root = InstallTree.Make();
            // Points Toolbox at the copy too; Make has already loaded its Config.
            Toolbox.SetRoot(root);
            return root;
        }

        /// <summary>
        /// Smooths a grid of ARGB pixels and returns the result, with the precipitation results.
        /// </summary>
        private static unsafe int[] Smooth(int[] grid, int width, int radius, int scale, int dropShadow, bool useAltColors, out uint[] scores, out uint[] densities)
        {
            // The copy below reads exactly grid.Length ints from the smoother's buffer into this
            // array.
            var result = new int[grid.Length];
            scores = new uint[5];
            densities = new uint[5];
            // Height is derived from the length, so grid.Length must be a multiple of width; all
            // sizes are narrowed to short.
            using (var smoother = new SmoothImage(grid, (short)width, (short)(grid.Length / width), (short)radius, (short)scale, 0.5f, (short)dropShadow, 0, useAltColors))
            {
                // The buffer is copied and the scores read inside the using block, while the
                // smoother still exists.
                Marshal.Copy(new IntPtr(smoother.ProcessImage()), result, 0, result.Length);
                // One score and one density for each of the five PrecipitationTypes values,
                // indexed by the enum's integer value.
                for (int type = 0; type < 5; type++)
                {
                    scores[type] = smoother.GetPrecipitationScore((PrecipitationTypes)type);
                    densities[type] = smoother.GetPrecipitationDensity((PrecipitationTypes)type);
                }
            }
            return result;
        }

        private static int[] Block(int width, int height, int color, int left, int top, int size)
        {
            var grid = new int[width * height];
            // Fills a size × size square with its top left at (left, top) in a row-major grid;
            // every other pixel stays 0, fully transparent.
            for (int y = top; y < top + size; y++)
                for (int x = left; x < left + size; x++)
                    grid[y * width + x] = color;
            return grid;
        }

        private static int[] ReadTiff(string file, out int width, out int height, out double[] scale, out double[] tie, out double[] doubles)
        {
            using (Tiff tiff = Tiff.Open(file, "r"))
            {
                width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                // Element 0 of these GeoTIFF fields is the count and element 1 the values.
                scale = tiff.GetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG)[1].ToDoubleArray();
                tie = tiff.GetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG)[1].ToDoubleArray();
                doubles = tiff.GetField(TiffTag.GEOTIFF_GEODOUBLEPARAMSTAG)[1].ToDoubleArray();
                var pixels = new int[width * height];
                var row = new byte[width * 4];
                for (int y = 0; y < height; y++)
                {
                    tiff.ReadScanline(row, y);
                    // Each pixel is four bytes in the scanline; byte 3 goes to the top (alpha)
                    // byte and bytes 0, 1, 2 follow, giving the ARGB layout of the colour
                    // constants.
                    for (int x = 0; x < width; x++)
                        pixels[y * width + x] = row[x * 4 + 3] << 24 | row[x * 4] << 16 | row[x * 4 + 1] << 8 | row[x * 4 + 2];
                }
                return pixels;
            }
        }

        private static void GenerateLocalPlaylist()
        {
            // Runs in the playlist domain: the tree root arrives, and the image ref leaves, as
            // strings through the domain's data slots.
            string root = (string)AppDomain.CurrentDomain.GetData("root");
            Config.LoadConfigFile(Path.Combine(root, "Config", "I2AppConfig.xml"));
            Toolbox.SetRoot(root);
            // Presentation p1 with flavor Local and duration 300, matching the Local theme and the
            // 300 of the product's rule that RadarProduct writes.
            XmlDocument playlist = new PlaylistBuilder(new DataAccessLayer(), new PlaylistParameters("p1", "Local", 300)).GeneratePlaylist();
            // Only the LocalImageSequence element of the product's Ref goes back to the test.
            AppDomain.CurrentDomain.SetData("imageRef", playlist.SelectSingleNode("//Ref[@type='LocalImageSequence']/LocalImageSequence").OuterXml);
        }

        /// <summary>
        /// A radar map product (Theme Local) of 300 frames over the 2 newest of three source images,
        /// r1..r3.tif, made at 12:10, 12:20 and 12:30 UTC; returns their folder.
        /// </summary>
        private static string RadarProduct(string root)
        {
            string managed = Path.Combine(root, "Managed");
            // MaxImages 2 keeps the sequence to the two newest sources; 400 × 489 is the size the
            // cutting test derives for the same 90W..80W, 30N..40N Mercator box.
            File.WriteAllText(Path.Combine(managed, "Config", "ImageSequenceDefs.xml"), @"<ImageSequenceDefs><ImageSequenceDef type='Radar' area='se'>
                <LowerLeftLong>-90</LowerLeftLong><LowerLeftLat>30</LowerLeftLat><UpperRightLong>-80</UpperRightLong><UpperRightLat>40</UpperRightLat>
                <ImageWidth>400</ImageWidth><ImageHeight>489</ImageHeight><Interval>300</Interval><MaxImages>2</MaxImages></ImageSequenceDef></ImageSequenceDefs>");
            Directory.CreateDirectory(Path.Combine(managed, "Products", "RadarMap"));
            File.WriteAllText(Path.Combine(managed, "Products", "RadarMap", "Product.xml"), @"<Product name='RadarMap' displayName='Radar' scene='Domestic\Radar'>
                <Ruleset><Rule><PlaylistProps active='true' priority='1' displayOrder='1' min='300' max='300' step='0'/></Rule></Ruleset>
                <SceneData><Ref name='Map.1.1/1.' key='W85-N35-301' dataType='LocalImageSequence' subType='Radar' mapSize='256,128'/></SceneData></Product>");
            File.WriteAllText(Path.Combine(managed, "Themes", "Local.xml"), "<Theme><Window id='Main' repeat='false'><ProdGroup>RadarMap</ProdGroup></Window></Theme>");
            // The source folder is named from the type and area of the sequence def above.
            string images = Path.Combine(Config.ImageRoot, "Radar.se");
            Directory.CreateDirectory(images);
            for (int i = 1; i <= 3; i++)
            {
                using (var image = new Bitmap(400, 489))
                    image.Save(Path.Combine(images, "r" + i + ".tif"), ImageFormat.Tiff);
                // Write times at 10, 20 and 30 minutes past the hour decide which are newest, so
                // r2 and r3 are cut and r1 left out.
                File.SetLastWriteTimeUtc(Path.Combine(images, "r" + i + ".tif"), new DateTime(2025, 6, 1, 12, 10 * i, 0, DateTimeKind.Utc));
            }
            return images;
        }

        [Fact]
        public void PlaylistGenerationCutsTheImagesOfAMapProduct()
        {
            string root = NewInstall();
            RadarProduct(root);

            // The builder binds its image tables to the install tree of its first use, as a program has one:
            // the generation runs in an application domain of its own.
            AppDomain domain = AppDomain.CreateDomain("playlist", null, AppDomain.CurrentDomain.SetupInformation);
            var sequence = new XmlDocument();
            try
            {
                domain.SetData("root", root);
                domain.DoCallBack(GenerateLocalPlaylist);
                sequence.LoadXml((string)domain.GetData("imageRef"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
            // Cuts land under ImageCutsRoot, in the source folder's name and then the product
            // Ref's key.
            string cuts = Path.Combine(Config.ImageCutsRoot, "Radar.se", "W85-N35-301");
            Assert.Equal(new[] { "r2.tif", "r3.tif" }, Directory.GetFiles(cuts).Select(Path.GetFileName).OrderBy(n => n).ToArray());

            // The render controller's image clip gets the loop file of the cuts in order and their times.
            var data = new[] { "VlnFile", "firstImageTime", "lastImageTime", "loopValidTime" }.Select(n => sequence.DocumentElement[n]?.InnerText).ToArray();
            // The loop file lists the cut paths, oldest first.
            Assert.Equal(new[] { Path.Combine(cuts, "r2.tif"), Path.Combine(cuts, "r3.tif") }, File.ReadAllLines(data[0]));
            // First and last image times are those of r2 and r3; the loop's valid time equals the
            // last.
            Assert.Equal(new[] { "202506011220", "202506011230", "202506011230" }, data.Skip(1));
        }

        [Fact]
        public void ABadSourceImageEndsTheExecutionerWithCode1WhileLoadPresWaits()
        {
            string root = NewInstall();
            // A text file with a .tif name gets the current write time, so it is among the newest
            // sources the cut reaches.
            File.WriteAllText(Path.Combine(RadarProduct(root), "r4.tif"), "not an image");
            using (var executioner = InstallTree.Mono("SELREFEN.Executioner.exe", "/c Config/I2AppConfig.xml", root))
            {
                try
                {
                    // Waits until port 8082 answers before exec sends the job.
                    SELREFEN.Tests.Jobs.ExecutionerTests.WaitForPort(8082);
                    // exec asks for the same presentation the in-process playlist test builds.
                    using (var exec = InstallTree.Mono("exec.exe", "-config: Config/I2AppConfig.xml \"loadPres(PresentationId=p1,Flavor=Local,Duration=300)\"", root))
                    {
                        // GDI+ reports a file that is no image as out of memory: the image cutter ends the
                        // process, for the process monitor to start a new one.
                        Assert.True(executioner.WaitForExit(60000), "the Executioner did not exit");
                        Assert.Equal(1, executioner.ExitCode);
                        Assert.True(exec.WaitForExit(60000));
                    }
                }
                finally
                {
                    // Kills the Executioner only when it is still running, as after a failed
                    // assertion.
                    if (!executioner.HasExited) executioner.Kill();
                }
            }
        }

        [Fact]
        public void CutsRadarAndSatelliteMapAreasToGeoTiffs()
        {
            string root = NewInstall();
            // A Mercator image of 90W..80W, 30N..40N, with blocks at known places
            int width = 400;
            // 400 px over 10° of longitude: about 2291.8 px per radian.
            double pixelsPerRadian = width / (10 * Math.PI / 180);
            // 2291.8 × (0.7628 − 0.5493) ≈ 489.4, rounded to 489.
            int height = (int)Math.Round(pixelsPerRadian * (Merc(40) - Merc(30)));
            // Longitude maps linearly, so -85.5 gives x 180; latitude maps by Mercator distance up
            // from 30N, so y counts up from the bottom row.
            Func<double, double, Point> at = (lon, lat) => new Point((int)((lon + 90) / 10 * width), (int)(height - pixelsPerRadian * (Merc(lat) - Merc(30))));
            string source = Path.Combine(root, "radar.tif");
            using (var image = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(image))
                {
                    // Opaque black background; two level-3 rain blocks, two grey-20 blocks and a
                    // one-pixel level-1 speck go on top.
                    g.Clear(Color.Black);
                    // The test reads the first block of each pair from the radar cut and the
                    // second from the satellite cut.
                    foreach (var spot in new[] { at(-85.5, 35.3), at(-83.3, 37.4) })
                        g.FillRectangle(new SolidBrush(Color.FromArgb(RainLevel3)), spot.X - 3, spot.Y - 3, 6, 6);
                    foreach (var spot in new[] { at(-84.3, 34.8), at(-82.6, 36.6) })
                        g.FillRectangle(new SolidBrush(Color.FromArgb(20, 20, 20)), spot.X - 3, spot.Y - 3, 6, 6);
                    Point speck = at(-84.2, 35.4);
                    image.SetPixel(speck.X, speck.Y, Color.FromArgb(RainLevel1));
                }
                image.Save(source, ImageFormat.Tiff);
            }

            // Builds the cut request for a named area: the whole source box and size, a center, a
            // horizontal distance and the output size, writing to ImageCutsRoot/name/radar.tif.
            Func<string, ImageCutterParams.IMAGE_TYPE, double, double, double, int, int, ImageCutterParams> area = (name, type, lon, lat, distance, finalWidth, finalHeight) => new ImageCutterParams
            {
                ImageFileName = source, OutputFileName = Path.Combine(Config.ImageCutsRoot, name, "radar.tif"), ImageType = type,
                CenterPointLong = lon, CenterPointLat = lat, HorizontalDistance = distance,
                FullImageLowerLeftLong = -90, FullImageLowerLeftLat = 30, FullImageUpperRightLong = -80, FullImageUpperRightLat = 40,
                FullImageWidth = width, FullImageHeight = height, FinalWidthPixels = finalWidth, FinalHeightPixels = finalHeight, VerticalAdjustment = 1,
                ImageSequenceDef = new ImageSequenceDef { Type = "Radar", Area = name, Interval = 300, MaxImages = 12 }
            };
            var radar = area("SE", ImageCutterParams.IMAGE_TYPE.RADAR, -85, 35, 301, 256, 128);
            var satellite = area("GA", ImageCutterParams.IMAGE_TYPE.SATELLITE, -83, 37, 200, 128, 128);
            foreach (var cut in new[] { radar, satellite })
            {
                // Each area is cut in turn into its own GeoTIFF, then read back and checked.
                new OnDemandImageCutter().Process(cut);

                int w, h;
                double[] scale, tie, doubles;
                int[] pixels = ReadTiff(cut.OutputFileName, out w, out h, out scale, out tie, out doubles);
                Assert.Equal(cut.FinalWidthPixels, w);
                Assert.Equal(cut.FinalHeightPixels, h);
                // The GeoTIFF's upper left corner and extent are those of the map area
                IMapCut bounds = MapTool.PerformCut("Mercator", new MapPoint(cut.CenterPointLong, cut.CenterPointLat), cut.HorizontalDistance, (double)w / h);
                // GeoDoubleParams entries 4 and 5 are expected to hold the cut's west longitude
                // and north latitude, as MapTool computes them for the same center, distance and
                // aspect.
                Assert.Equal(bounds.LowerLeft.Longitude, doubles[4], 6);
                Assert.Equal(bounds.UpperRight.Latitude, doubles[5], 6);
                // Width in metres of the cut's longitude span measured at its top latitude; the
                // pixel scale times the width must give it, and the two scales must match so
                // pixels are square.
                double metersAcross = MapTool.LongDegreesToMeters(bounds.UpperRight.Latitude, bounds.UpperRight.Longitude - bounds.LowerLeft.Longitude);
                Assert.Equal(metersAcross, scale[0] * w, 3);
                Assert.Equal(scale[0], scale[1], 6);
                // The tie point's y is expected to be the Mercator northing of the top edge on the
                // 6378137 m WGS84 equatorial radius, scaled by the cosine of that latitude.
                Assert.Equal(6378137 * Math.Cos(doubles[5] * Math.PI / 180) * Merc(doubles[5]), tie[4], 3);

                // Finds the output pixel at a position: row by the Mercator fraction down from the
                // top edge, column by the linear fraction across from the west edge.
                Func<double, double, int> pixel = (lon, lat) => pixels[
                    (int)((Merc(bounds.UpperRight.Latitude) - Merc(lat)) / (Merc(bounds.UpperRight.Latitude) - Merc(bounds.LowerLeft.Latitude)) * h) * w
                    + (int)((lon - bounds.LowerLeft.Longitude) / (bounds.UpperRight.Longitude - bounds.LowerLeft.Longitude) * w)];
                if (cut == radar)
                {
                    Assert.Equal(RainLevel3, pixel(-85.5, 35.3));
                    // Grey 20 is transparent in radar images; the lone speck is smoothed away
                    Assert.Equal(0, pixel(-84.3, 34.8) >> 24);
                    Assert.Equal(0, pixel(-84.2, 35.4) >> 24);
                }
                else
                {
                    Assert.Equal(RainLevel3, pixel(-83.3, 37.4));
                    // The same grey stays opaque in the satellite cut.
                    Assert.Equal(unchecked((int)0xFF141414), pixel(-82.6, 36.6));
                    // The black background is expected to come out transparent here.
                    Assert.Equal(0, pixel(-82, 37.5) >> 24);
                }
            }

            XmlDocument details = new DataAccessLayer().Get("RadarImageDetails", "radar.se.radar");
            XmlElement precipitation = (XmlElement)details.SelectSingleNode("RadarImageDetails/Precipitation");
            // The radar cut's level-3 rain gives RainScore 3 and RainDensity 40; with no snow
            // drawn SnowScore is 0.
            Assert.Equal("3", precipitation.GetAttribute("RainScore"));
            Assert.Equal("40", precipitation.GetAttribute("RainDensity"));
            Assert.Equal("0", precipitation.GetAttribute("SnowScore"));

            // A center at 120W lies west of the source's 90W edge; the cut must fail and leave no
            // file.
            var outside = area("West", ImageCutterParams.IMAGE_TYPE.RADAR, -120, 35, 300, 256, 128);
            Exception error = Assert.ThrowsAny<Exception>(() => new OnDemandImageCutter().Process(outside));
            Assert.Contains("outside the image", error.Message);
            Assert.False(File.Exists(outside.OutputFileName));
        }

        [Fact]
        public void SmoothingPaintsRoundsAndShadowsAKnownGrid()
        {
            NewInstall();
            uint[] scores, densities;
            // A 6x6 block with a hole, and a lone speck
            int[] grid = Block(12, 12, RainLevel2, 3, 3, 6);
            // A hole at (5, 5) in (x, y) inside the block, and a speck at (10, 1) outside it.
            grid[5 * 12 + 5] = 0;
            grid[1 * 12 + 10] = RainLevel1;
            // Radius 1 alone: the hole is filled with the block's colour, the speck removed and
            // the block's corner (3, 3) kept.
            int[] painted = Smooth(grid, 12, 1, 0, 0, false, out scores, out densities);
            Assert.Equal(RainLevel2, painted[5 * 12 + 5]);
            Assert.Equal(0, painted[1 * 12 + 10]);
            Assert.Equal(RainLevel2, painted[3 * 12 + 3]);

            // Rounding over 3x3: the inside keeps its level, the edges ramp down a level on both
            // sides, the cut-off corner stays empty
            int[] rounded = Smooth(Block(12, 12, RainLevel2, 3, 3, 6), 12, 0, 1, 0, false, out scores, out densities);
            // With scale 1, (3, 5) on the block's left edge and (2, 5) just outside it both become
            // level 1; (2, 2), diagonal to the corner, stays 0.
            Assert.Equal(RainLevel2, rounded[5 * 12 + 5]);
            Assert.Equal(RainLevel1, rounded[5 * 12 + 3]);
            Assert.Equal(RainLevel1, rounded[5 * 12 + 2]);
            Assert.Equal(0, rounded[2 * 12 + 2]);

            // A shadow of half opacity two pixels down and right
            int[] shadowed = Smooth(Block(12, 12, RainLevel2, 3, 3, 6), 12, 0, 0, 2, false, out scores, out densities);
            // Shadow 2: the block spans 3..8, its shadow 5..10, so (10, 10) is shadow only, black
            // at alpha 0x7F; (8, 8) still shows the block over the shadow.
            Assert.Equal(0x7F000000, shadowed[10 * 12 + 10]);
            Assert.Equal(RainLevel2, shadowed[8 * 12 + 8]);
            Assert.Equal(0, shadowed[2 * 12 + 2]);
        }

        [Fact]
        public void PrecipitationIsScoredFromTheAverageColourOfEachType()
        {
            NewInstall();
            uint[] scores, densities;
            var grid = new int[16];
            // A 4 × 4 grid: three level-3 rain pixels and one level-4 in row 0, a level-3 snow
            // pixel at (0, 2) and one other colour at (0, 3); the rest are 0.
            grid[0] = grid[1] = grid[2] = RainLevel3;
            grid[3] = RainLevel4;
            grid[8] = SnowLevel3;
            grid[12] = unchecked((int)0xFF123456);
            Smooth(grid, 4, 0, 0, 0, false, out scores, out densities);
            // Total: the average of all five is nearest the orange of rain level 4
            Assert.Equal(new uint[] { 0, 3, 0, 3, 4 }, scores);
            // Each non-zero density pairs with its score: 40 with 3, 45 with 4.
            Assert.Equal(new uint[] { 0, 40, 0, 40, 45 }, densities);

            // An all-empty grid scores nothing.
            Smooth(new int[16], 4, 0, 0, 0, false, out scores, out densities);
            Assert.Equal(new uint[5], scores);
        }

        [Fact]
        public void ColorValuesAreReloadedWhenChangedAndAltColorsDrawn()
        {
            string root = NewInstall();
            string file = Path.Combine(root, "Managed", "Config", "ColorValues.xml");
            // The first call after NewInstall loads the tree's file and returns 1; a second call
            // with no change returns 0.
            Assert.Equal(1, SmoothImage.loadColorValuesIfChanged());
            Assert.Equal(0, SmoothImage.loadColorValuesIfChanged());

            File.WriteAllText(file, "<ColorValues><Color type='Rain' nws='2' raw='30' color='#008E00' altColor='#00FF80' /></ColorValues>");
            // The write time is moved a minute ahead so it differs from the one last loaded.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(1, SmoothImage.loadColorValuesIfChanged());
            uint[] scores, densities;
            // The new table has one colour with an altColor; with useAltColors the smoother draws
            // that colour instead, and the score 2 matches the entry's nws attribute.
            int[] drawn = Smooth(Block(4, 4, RainLevel2, 0, 0, 2), 4, 0, 0, 0, true, out scores, out densities);
            Assert.Equal(unchecked((int)0xFF00FF80), drawn[0]);
            Assert.Equal(2u, scores[(int)PrecipitationTypes.Rain]);

            File.WriteAllText(file, "<ColorValues><Color type='Rain' nws='two' raw='30' color='#008E00' /></ColorValues>");
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(2));
            // A non-numeric nws returns -2; a deleted file returns -3.
            Assert.Equal(-2, SmoothImage.loadColorValuesIfChanged());
            File.Delete(file);
            Assert.Equal(-3, SmoothImage.loadColorValuesIfChanged());
        }
    }
}
