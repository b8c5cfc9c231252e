namespace SELREFEN.SE.Util.MapTools {
	/// <summary>
	/// A translation between map coordinates (degrees) and the pixels of an image whose corners
	/// are given; subclasses fill m_params for their projection.
	/// </summary>
	public abstract class MapTranslation {
		public const double EARTH_RADIUS_METERS = MapConstants.EarthRadiusMeters;

		protected double[] m_params = new double[4];

		protected MapTranslation(MapPoint mapLowerLeft, MapPoint mapUpperRight, PixelPoint pixelLowerLeft, PixelPoint pixelUpperRight) {
			MapLowerLeft = mapLowerLeft;
			MapUpperRight = mapUpperRight;
			PixelLowerLeft = pixelLowerLeft;
			PixelUpperRight = pixelUpperRight;
		}

		public MapPoint MapLowerLeft { get; private set; }
		public MapPoint MapUpperRight { get; private set; }
		public PixelPoint PixelLowerLeft { get; private set; }
		public PixelPoint PixelUpperRight { get; private set; }

		public abstract MapPoint PixelToMap(PixelPoint pixelPoint);

		public abstract PixelPoint MapToPixel(MapPoint mapPoint);
	}

	public static class MapConstants {
		public const double Deg2Rad = System.Math.PI / 180.0;
		public const double EarthRadiusMeters = 6378137.0;
	}

	/// <summary>
	/// A point on the map in degrees.
	/// </summary>
	public class MapPoint {
		public MapPoint(double longitude, double latitude) {
			Longitude = longitude;
			Latitude = latitude;
		}

		public double Longitude { get; set; }
		public double Latitude { get; set; }

		public override string ToString() {
			return string.Format("({0}, {1})", Longitude, Latitude);
		}
	}

	/// <summary>
	/// A point of an image in pixels.
	/// </summary>
	public class PixelPoint {
		public PixelPoint(double x, double y) {
			X = x;
			Y = y;
		}

		public double X { get; set; }
		public double Y { get; set; }

		public static PixelPoint operator -(PixelPoint a, PixelPoint b) {
			return new PixelPoint(a.X - b.X, a.Y - b.Y);
		}

		public override string ToString() {
			return string.Format("({0}, {1})", X, Y);
		}
	}
}
