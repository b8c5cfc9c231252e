namespace SELREFEN.SE.Util.MapTools.Cuts {
	/// <summary>
	/// A cut must give its corners, centre and size figures.
	/// </summary>
	public interface IMapCut {

		// Any cut that can be generated should be able to find the upper right and bottom left corners
		MapPoint LowerLeft {
			get;
		}

		MapPoint UpperRight {
			get;
		}

		MapPoint CenterPoint {
			get;
		}

		double HorizontalDistance {
			get;
		}

		double AspectRatio {
			get;
		}
	}
}
