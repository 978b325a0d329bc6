namespace VALMEBEX.IceLink.Vpx
{
	/// <summary>
	/// VPX temporal layer mode.
	/// </summary>
	public sealed class TemporalLayerMode
	{
		// Private static variables
		private static readonly TemporalLayerMode _NoLayering = new TemporalLayerMode(0);
		private static readonly TemporalLayerMode _Bypass = new TemporalLayerMode(1);
		private static readonly TemporalLayerMode _Mode0101 = new TemporalLayerMode(2);
		/// <summary>
		/// Only Value reaches the native config through EncoderConfig.TemporalLayerMode, so
		/// renumbering changes what the encoder is told.
		/// </summary>
		private static readonly TemporalLayerMode _Mode0212 = new TemporalLayerMode(3);

		/// <summary>
		/// Gets the integer value for this object.
		/// </summary>
		public int Value { get; private set; }

		/// <summary>
		/// Private constructors limit instances to the four statics, so instances can be compared
		/// by reference.
		/// </summary>
		private TemporalLayerMode()
		{ }

		private TemporalLayerMode(int value)
		{
			Value = value;
		}

		/// <summary>
		/// NO_LAYERING.
		/// </summary>
		public static TemporalLayerMode NoLayering
		{
			get { return _NoLayering; }
		}

		/// <summary>
		/// BYPASS.
		/// </summary>
		public static TemporalLayerMode Bypass
		{
			get { return _Bypass; }
		}

		/// <summary>
		/// 0101.
		/// </summary>
		public static TemporalLayerMode Mode0101
		{
			get { return _Mode0101; }
		}

		/// <summary>
		/// 0212.
		/// </summary>
		public static TemporalLayerMode Mode0212
		{
			get { return _Mode0212; }
		}
	}
}
