namespace SELREFEN.SE.Util.Image.Util {
	/// <summary>
	/// A colour by its red, green and blue parts.
	/// </summary>
	public class RGB_Color {
		public byte R;
		public byte G;
		public byte B;
	}
}
