using System;
using SELREFEN.SE.Util.MapTools.Cuts;

namespace SELREFEN.SE.Util.MapTools {
	/// <summary>
	/// Spherical Mercator scaled by k0 = cos(origin latitude). m_params[0] and [1] are the x and y
	/// scale per radian. m_params[2] and [3] are pixel offsets subtracted after scaling.
	/// </summary>
	public class MercatorMapTranslation : MapTranslation {

		#region Translation Parameters

		// Longitude to use for the distance units natural origin
		double lam0;	    

		// Scale factor to use for distance units natural origin
		double k0;

		#endregion
		#region Initialization

		/// <summary>
		/// No pixel box here. The scale is the earth radius, so output is in meters. At origin
		/// latitude 60°, k0 is 0.5.
		/// </summary>
		public MercatorMapTranslation( MapPoint mapNaturalOrigin ) :
			base (null, null, null, null) {

			// Mercator is special; it's non-linear.  But let's pretend it's linear anyway for the sake of
			// having a cut for it.  It'll have large errors in some places relative to the others if they can be mapped onto it.
			
			// Do some trig operations to make our calculations easier later
			this.k0 = System.Math.Cos( mapNaturalOrigin.Latitude * MapConstants.Deg2Rad );

			// Keep track of the longitude in radians
			this.lam0 = mapNaturalOrigin.Longitude * MapConstants.Deg2Rad;

			// Fill out some of our translation parameter info
			m_params[0] = EARTH_RADIUS_METERS;
			m_params[1] = EARTH_RADIUS_METERS;
		}

		public MercatorMapTranslation( MapPoint mapLowerLeft , MapPoint mapUpperRight,
			MapPoint mapNaturalOrigin, PixelPoint pixelLowerLeft, PixelPoint pixelUpperRight ) :
			base (mapLowerLeft, mapUpperRight, pixelLowerLeft, pixelUpperRight) {
				
				// Mercator is special; it's non-linear.  But let's pretend it's linear anyway for the sake of
				//	having a cut for it.  It'll have large errors in some places relative to the others if they can be mapped onto it.
				double deltaX  = pixelUpperRight.X - pixelLowerLeft.X;
				double deltaY  = pixelUpperRight.Y - pixelLowerLeft.Y;
				double deltaLong  = mapUpperRight.Longitude - mapLowerLeft.Longitude;
								
				// If deltaX and deltaY are not similar, in a linear transform, there would be non-square pixels

				// Do some trig operations to make our calculations easier later
				this.k0 = System.Math.Cos( mapNaturalOrigin.Latitude  * MapConstants.Deg2Rad );

				// Keep track of the longitude in radians
				this.lam0 = mapNaturalOrigin.Longitude  * MapConstants.Deg2Rad;
				
				// Figure out the pixels per radian for each
				m_params[0] = deltaX / ( deltaLong * MapConstants.Deg2Rad * k0 );
				// y reuses the x scale so pixels stay square; deltaY is not used. Example: 1000 px
				// across 10° of longitude with k0 = 1 gives about 5729.6 px per radian.
				m_params[1] = m_params[0];

				// Figure out our offset

				// Initialize the values so we can test later on
				m_params[2] = m_params[3] = 0.0;

				// The offsets must be zero for this call, since MapToPixel subtracts them. The
				// difference then puts mapLowerLeft exactly on pixelLowerLeft.
				PixelPoint offset = ( this.MapToPixel(mapLowerLeft) - pixelLowerLeft) ;
				
				// We compare X to X,Lat to lat
				m_params[2] = offset.X ;
				m_params[3] = offset.Y ;
			}
		#endregion // Initialization

		#region Map Conversion Functions
		/// <summary>
		/// Inverse of MapToPixel: removes the offsets, then the scale, then the projection.
		/// </summary>
		public override MapPoint PixelToMap( PixelPoint pixelPoint ) {
			double tempX = pixelPoint.X + m_params[2];
			double tempY = pixelPoint.Y + m_params[3];
		
			// Adjust for translation from degress to pixels
			tempX /= m_params[0];
			tempY /= m_params[1];

			// Inverse from Mercator Equations
			double x = tempX / k0;
			// Works on the absolute value and restores the sign, mirroring MapToPixel.
			double tempSign = tempY >= 0 ? 1.0 : -1.0;
			double y = tempSign * ( System.Math.Atan( System.Math.Exp( tempSign * tempY / ( k0 ) ) ) - ( System.Math.PI / 4.0 ) ) * 2;

			// Convert from radians to degrees
			return new MapPoint( (x + lam0) / MapConstants.Deg2Rad, y / MapConstants.Deg2Rad );
		}

		public override PixelPoint MapToPixel( MapPoint mapPoint ) {
			// Here lat holds the longitude in radians and lon the latitude.
			double lat = MapConstants.Deg2Rad * mapPoint.Longitude;
			double lon = MapConstants.Deg2Rad * mapPoint.Latitude;

			// Mercator Projection Functions
			double x = k0 * (lat - lam0);

			// Need to avoid not-a-number errors so do this trick
			double latSign = lon >= 0 ? 1 : -1;
			// y = k0·ln(tan(π/4 + φ/2)), computed for |φ| and re-signed. It grows without bound as
			// latitude nears ±90°.
			double y = k0 * latSign * System.Math.Log( System.Math.Tan( ( System.Math.PI /4.0 ) + latSign * ( lon / 2.0 ) ) );


			// Adjust for translation from degrees to pixels
			x *= m_params[0];
			y *= m_params[1];

			// Add our bounding box offset so that 0,0 is where we expect it to be
			x -= m_params[2];
			y -= m_params[3];
			
			// Put it together and return it
			return new PixelPoint( x, y );
		}
		#endregion
	}
}
