using System;
using SELREFEN.SE.Util.MapTools.Cuts;

namespace SELREFEN.SE.Util.MapTools {
	public static class MapTool {
		/// <summary>
		/// The length in meters of degrees of longitude at a latitude.
		/// </summary>
		public static double LongDegreesToMeters(double latitude, double degrees) {
			return degrees * MapConstants.Deg2Rad * MapConstants.EarthRadiusMeters * Math.Cos(latitude * MapConstants.Deg2Rad);
		}

		/// <summary>
		/// The map area centred on a point that is horizontalDistance kilometers wide at the centre's
		/// latitude (the unit of the smoothing ranges) and whose width over height is aspectRatio in
		/// the projection named.
		/// </summary>
		public static IMapCut PerformCut(string projection, MapPoint center, double horizontalDistance, double aspectRatio) {
			if (!string.Equals(projection, "Mercator", StringComparison.OrdinalIgnoreCase)) {
				throw new ArgumentException("unknown projection " + projection, "projection");
			}
			return new MercatorCut(center, horizontalDistance, aspectRatio);
		}

		private sealed class MercatorCut : IMapCut {
			public MercatorCut(MapPoint center, double horizontalDistance, double aspectRatio) {
				CenterPoint = center;
				HorizontalDistance = horizontalDistance;
				AspectRatio = aspectRatio;
				double halfWidth = horizontalDistance * 1000 / 2 / LongDegreesToMeters(center.Latitude, 1);
				// In Mercator the height of the cut is its width over the aspect ratio, in radians
				// of the projection's y.
				double halfHeight = halfWidth * MapConstants.Deg2Rad / aspectRatio;
				double y = Math.Log(Math.Tan(Math.PI / 4 + center.Latitude * MapConstants.Deg2Rad / 2));
				LowerLeft = new MapPoint(center.Longitude - halfWidth, Latitude(y - halfHeight));
				UpperRight = new MapPoint(center.Longitude + halfWidth, Latitude(y + halfHeight));
			}

			private static double Latitude(double y) {
				return (2 * Math.Atan(Math.Exp(y)) - Math.PI / 2) / MapConstants.Deg2Rad;
			}

			public MapPoint LowerLeft { get; private set; }
			public MapPoint UpperRight { get; private set; }
			public MapPoint CenterPoint { get; private set; }
			public double HorizontalDistance { get; private set; }
			public double AspectRatio { get; private set; }
		}
	}
}
