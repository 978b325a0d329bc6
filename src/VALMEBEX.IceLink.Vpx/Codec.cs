namespace VALMEBEX.IceLink.Vpx
{
	/// <summary>
	/// VPX codec.
	/// </summary>
	public sealed class Codec
	{
		/// <summary>
		/// Only these two instances exist because the constructor is private, so codecs are
		/// compared by reference.
		/// </summary>
		private static readonly Codec _Vp8 = new Codec();
		private static readonly Codec _Vp9 = new Codec();

		private Codec()
		{
		}

		/// <summary>
		/// VP8.
		/// </summary>
		public static Codec Vp8
		{
			get { return _Vp8; }
		}

		/// <summary>
		/// VP9.
		/// </summary>
		public static Codec Vp9
		{
			get { return _Vp9; }
		}
	}
}
