namespace VALMEBEX.IceLink.Vpx
{
	/// <summary>
	/// VPX codec.
	/// </summary>
	public sealed class Codec
	{
		private static readonly Codec _Vp8 = new Codec("VP8");
		private static readonly Codec _Vp9 = new Codec("VP9");

		/// <summary>
		/// Gets the codec name.
		/// </summary>
		public string Name { get; private set; }

		private Codec(string name)
		{
			Name = name;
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
