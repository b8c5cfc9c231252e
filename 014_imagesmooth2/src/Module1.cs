// The engine under SmoothImage (createSmoothImage, processSmoothImage, the precipitation results
// and the ColorValues.xml colour table): native code in the shipped library, missing from the
// first commit, written here in C#.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using SELREFEN.Util;

namespace imagesmooth2
{
    /// <summary>
    /// One radar image being smoothed: its pixels (an ARGB int each), the smoothing parameters, the
    /// smoothed pixels, and per PrecipitationTypes value the average ARGB colour of its pixels.
    /// </summary>
    internal unsafe struct Smooth_Image
    {
        public byte* Input;
        public byte* Output;
        public short Width, Height, Radius, Scale, DropShadow, Gaussian;
        public float Round;
        public bool UseAltColors;
        public fixed uint AvgRGBA[5];
    }

    /// <summary>
    /// The radar smoother behind SmoothImage. Radar colours are read through the colour table of
    /// ColorValues.xml (each colour's precipitation type, NWS level and raw value, and its
    /// alternate colour), smoothed as levels and drawn again in the table's colours.
    /// </summary>
    internal static unsafe class Module1
    {
        private class ColorValue
        {
            public int Type;
            public uint Nws, Raw;
            public int Color, AltColor;
        }

        private class ColorTable
        {
            public string File;
            public DateTime Written;
            public ColorValue[] Values;
        }

        private static readonly ColorTable colorTable = new ColorTable();
        private static readonly GCHandle colorTableHandle = GCHandle.Alloc(colorTable);

        public static void* getFendadorColorValues()
        {
            return (void*)GCHandle.ToIntPtr(colorTableHandle);
        }

        /// <summary>
        /// Loads Managed/Config/ColorValues.xml into the table when it is new or changed: 1 when
        /// loaded, 0 when unchanged, else the negative XML error number that ImageCutter names.
        /// </summary>
        public static int loadColorValues(void* colorValues)
        {
            var table = (ColorTable)GCHandle.FromIntPtr((IntPtr)colorValues).Target;
            string file = ColorValuesFile();
            lock (table)
            {
                if (!File.Exists(file))
                    return -3;
                DateTime written = File.GetLastWriteTimeUtc(file);
                if (file == table.File && written == table.Written)
                    return 0;
                var doc = new XmlDocument();
                try
                {
                    doc.Load(file);
                }
                catch (XmlException)
                {
                    return -17;
                }
                var values = new List<ColorValue>();
                foreach (XmlElement e in doc.SelectNodes("/ColorValues/Color"))
                {
                    if (!e.HasAttribute("type") || !e.HasAttribute("nws") || !e.HasAttribute("raw") || !e.HasAttribute("color"))
                        return -1;
                    var v = new ColorValue();
                    PrecipitationTypes type;
                    if (!Enum.TryParse(e.GetAttribute("type"), out type) || !uint.TryParse(e.GetAttribute("nws"), out v.Nws) || !uint.TryParse(e.GetAttribute("raw"), out v.Raw)
                        || !TryParseColor(e.GetAttribute("color"), out v.Color) || !TryParseColor(e.HasAttribute("altColor") ? e.GetAttribute("altColor") : e.GetAttribute("color"), out v.AltColor))
                        return -2;
                    v.Type = (int)type;
                    values.Add(v);
                }
                table.Values = values.ToArray();
                table.File = file;
                table.Written = written;
                return 1;
            }
        }

        private static string ColorValuesFile()
        {
            return Toolbox.GetFilePath(Path.Combine("Managed", "Config", "ColorValues.xml"));
        }

        /// <summary>
        /// "#RRGGBB", an opaque colour.
        /// </summary>
        private static bool TryParseColor(string text, out int color)
        {
            color = 0;
            bool ok = text.Length == 7 && text[0] == '#' && int.TryParse(text.Substring(1), NumberStyles.HexNumber, null, out color);
            color |= unchecked((int)0xFF000000);
            return ok;
        }

        public static Smooth_Image* createSmoothImage(byte* buffer, short imagewidth, short imageheight, short radius, short scale, float round, short dropShadow, short gaussian, bool useAltColors)
        {
            // The first image of an install loads its table; later changes wait for loadColorValues
            if (colorTable.File != ColorValuesFile())
                loadColorValues(getFendadorColorValues());
            var image = (Smooth_Image*)Marshal.AllocHGlobal(sizeof(Smooth_Image));
            *image = new Smooth_Image
            {
                Input = buffer, Width = imagewidth, Height = imageheight, Radius = radius, Scale = scale,
                Round = round, DropShadow = dropShadow, Gaussian = gaussian, UseAltColors = useAltColors
            };
            return image;
        }

        public static void destroySmoothImage(Smooth_Image* image)
        {
            if (image->Output != null)
                Marshal.FreeHGlobal((IntPtr)image->Output);
            Marshal.FreeHGlobal((IntPtr)image);
        }

        /// <summary>
        /// Finds each pixel's colour in the table (other pixels are empty), averages the colours of
        /// each type for the precipitation results, paints the levels over
        /// Radius ("oil paint": the commonest colour around), rounds them over Scale with Round,
        /// draws the result in the table's colours (the alternate ones with UseAltColors), blurs
        /// its edges over Gaussian and drops a shadow DropShadow pixels down and right.
        /// </summary>
        public static byte* processSmoothImage(Smooth_Image* image)
        {
            int width = image->Width, height = image->Height, pixels = width * height;
            ColorValue[] values = colorTable.Values ?? new ColorValue[0];
            var grid = new int[pixels];
            int* input = (int*)image->Input;
            for (int i = 0; i < pixels; i++)
            {
                int pixel = input[i];
                grid[i] = Array.FindIndex(values, v => v.Color == pixel);
            }

            // Average colour per type of the image as given, the last (Total) of every precipitation pixel
            var sums = new long[5, 5];
            foreach (int cell in grid)
            {
                if (cell < 0)
                    continue;
                foreach (int type in new[] { values[cell].Type, (int)PrecipitationTypes.Total })
                {
                    sums[type, 0]++;
                    for (int c = 0; c < 4; c++)
                        sums[type, c + 1] += (values[cell].Color >> (24 - c * 8)) & 0xFF;
                }
            }
            for (int type = 0; type < 5; type++)
            {
                image->AvgRGBA[type] = 0;
                for (int c = 0; c < 4 && sums[type, 0] > 0; c++)
                    image->AvgRGBA[type] |= (uint)(sums[type, c + 1] / sums[type, 0]) << (24 - c * 8);
            }

            if (image->Radius > 0)
                grid = OilPaint(grid, width, height, image->Radius, values.Length);
            if (image->Scale > 0)
                grid = SmoothRound(grid, width, height, image->Scale, image->Round, values);

            var argb = new int[pixels];
            for (int i = 0; i < pixels; i++)
                if (grid[i] >= 0)
                    argb[i] = image->UseAltColors ? values[grid[i]].AltColor : values[grid[i]].Color;

            if (image->Gaussian > 0)
                Gauss(argb, width, height, image->Gaussian);
            if (image->DropShadow > 0)
                Shadow(argb, width, height, image->DropShadow);

            if (image->Output == null)
                image->Output = (byte*)Marshal.AllocHGlobal(pixels * 4);
            Marshal.Copy(argb, 0, (IntPtr)image->Output, pixels);
            return image->Output;
        }

        /// <summary>
        /// The NWS level of the table colour nearest to the type's average colour (0 for none).
        /// </summary>
        public static uint GetNWSFromAvgRGBA(Smooth_Image* image, int type)
        {
            ColorValue v = Nearest(type, image->AvgRGBA[type]);
            return v == null ? 0 : v.Nws;
        }

        /// <summary>
        /// The raw value of the table colour nearest to the type's average colour (0 for none).
        /// </summary>
        public static uint GetRawRGBAFromAvgRGBA(Smooth_Image* image, int type)
        {
            ColorValue v = Nearest(type, image->AvgRGBA[type]);
            return v == null ? 0 : v.Raw;
        }

        private static ColorValue Nearest(int type, uint avgRGBA)
        {
            ColorValue nearest = null;
            long best = long.MaxValue;
            foreach (ColorValue v in colorTable.Values ?? new ColorValue[0])
            {
                if (avgRGBA == 0 || (v.Type != type && type != (int)PrecipitationTypes.Total))
                    continue;
                long distance = 0;
                for (int shift = 0; shift < 24; shift += 8)
                {
                    long d = ((v.Color >> shift) & 0xFF) - ((avgRGBA >> shift) & 0xFF);
                    distance += d * d;
                }
                if (distance < best)
                {
                    best = distance;
                    nearest = v;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Each pixel takes the commonest colour (or emptiness) within radius; a tie keeps its own.
        /// </summary>
        private static int[] OilPaint(int[] grid, int width, int height, int radius, int colors)
        {
            var result = new int[grid.Length];
            var counts = new int[colors + 1];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Array.Clear(counts, 0, counts.Length);
                    for (int dy = Math.Max(-radius, -y); dy <= radius && y + dy < height; dy++)
                        for (int dx = Math.Max(-radius, -x); dx <= radius && x + dx < width; dx++)
                            if (dx * dx + dy * dy <= radius * radius)
                                counts[grid[(y + dy) * width + x + dx] + 1]++;
                    int best = grid[y * width + x] + 1;
                    for (int k = 0; k < counts.Length; k++)
                        if (counts[k] > counts[best])
                            best = k;
                    result[y * width + x] = best - 1;
                }
            return result;
        }

        /// <summary>
        /// Each pixel's level becomes the mean level (0 where empty) of the square of side
        /// 2*scale+1 around it plus round, rounded down, in its own type or, where it was empty,
        /// the commonest type around; level 0 leaves it empty.
        /// </summary>
        private static int[] SmoothRound(int[] grid, int width, int height, int scale, float round, ColorValue[] values)
        {
            // Sums over the rectangle from the origin: [0] levels, [type] pixels of that type
            var sums = new long[4, height + 1, width + 1];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int s = 0; s < 4; s++)
                    {
                        int cell = grid[y * width + x];
                        long own = cell < 0 ? 0 : s == 0 ? values[cell].Nws : values[cell].Type == s ? 1 : 0;
                        sums[s, y + 1, x + 1] = own + sums[s, y, x + 1] + sums[s, y + 1, x] - sums[s, y, x];
                    }

            var result = new int[grid.Length];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int top = Math.Max(0, y - scale), left = Math.Max(0, x - scale);
                    int bottom = Math.Min(height, y + scale + 1), right = Math.Min(width, x + scale + 1);
                    Func<int, long> window = s => sums[s, bottom, right] - sums[s, top, right] - sums[s, bottom, left] + sums[s, top, left];
                    int level = (int)Math.Floor((double)window(0) / ((bottom - top) * (right - left)) + round);
                    int cell = grid[y * width + x];
                    int type = cell >= 0 ? values[cell].Type : 1;
                    for (int s = 2; cell < 0 && s < 4; s++)
                        if (window(s) > window(type))
                            type = s;
                    int found = -1;
                    for (int k = 0; k < values.Length && level > 0; k++)
                        if (values[k].Type == type && values[k].Nws <= level && (found < 0 || values[k].Nws > values[found].Nws))
                            found = k;
                    result[y * width + x] = found;
                }
            return result;
        }

        /// <summary>
        /// Gaussian blur (radius gaussian, sigma gaussian/2) of the premultiplied colours, so the
        /// edges fade out in the colour of the precipitation.
        /// </summary>
        private static void Gauss(int[] argb, int width, int height, int gaussian)
        {
            var kernel = new double[2 * gaussian + 1];
            double sigma = gaussian / 2.0, total = 0;
            for (int k = -gaussian; k <= gaussian; k++)
                total += kernel[k + gaussian] = Math.Exp(-k * k / (2 * sigma * sigma));

            var planes = new double[4][];
            for (int c = 0; c < 4; c++)
            {
                planes[c] = new double[argb.Length];
                for (int i = 0; i < argb.Length; i++)
                    planes[c][i] = ((argb[i] >> (24 - c * 8)) & 0xFF) * (c == 0 ? 1 : ((argb[i] >> 24) & 0xFF) / 255.0);
                for (int pass = 0; pass < 2; pass++)
                {
                    var blurred = new double[argb.Length];
                    for (int y = 0; y < height; y++)
                        for (int x = 0; x < width; x++)
                            for (int k = -gaussian; k <= gaussian; k++)
                            {
                                int sx = pass == 0 ? x + k : x, sy = pass == 0 ? y : y + k;
                                if (sx >= 0 && sx < width && sy >= 0 && sy < height)
                                    blurred[y * width + x] += planes[c][sy * width + sx] * kernel[k + gaussian] / total;
                            }
                    planes[c] = blurred;
                }
            }
            for (int i = 0; i < argb.Length; i++)
            {
                int alpha = (int)Math.Round(planes[0][i]);
                argb[i] = alpha << 24;
                for (int c = 1; c < 4 && alpha > 0; c++)
                    argb[i] |= Math.Min(255, (int)Math.Round(planes[c][i] * 255 / alpha)) << (24 - c * 8);
            }
        }

        /// <summary>
        /// Lays each pixel over a black shadow of half its opacity cast distance pixels down and
        /// right.
        /// </summary>
        private static void Shadow(int[] argb, int width, int height, int distance)
        {
            // From the end, so the pixel that casts the shadow is still unchanged when read
            for (int y = height - 1; y >= 0; y--)
                for (int x = width - 1; x >= 0; x--)
                {
                    int i = y * width + x;
                    int shadow = x >= distance && y >= distance ? ((argb[i - distance * width - distance] >> 24) & 0xFF) / 2 : 0;
                    int alpha = (argb[i] >> 24) & 0xFF;
                    int outAlpha = alpha + shadow * (255 - alpha) / 255;
                    int color = 0;
                    for (int shift = 0; shift < 24 && outAlpha > 0; shift += 8)
                        color |= ((argb[i] >> shift) & 0xFF) * alpha / outAlpha << shift;
                    argb[i] = outAlpha << 24 | color;
                }
        }
    }
}
