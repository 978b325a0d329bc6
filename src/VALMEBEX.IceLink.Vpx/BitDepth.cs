namespace VALMEBEX.IceLink.Vpx
{
	/// <summary>
	/// VPX bit depth.
	/// </summary>
	public sealed class BitDepth
	{
		// Private static variables
		private static readonly BitDepth _Bits8 = new BitDepth(8);
		private static readonly BitDepth _Bits10 = new BitDepth(10);
		private static readonly BitDepth _Bits12 = new BitDepth(12);

		/// <summary>
		/// Gets the integer value for this object.
		/// </summary>
		public int Value { get; private set; }

		/// <summary>
		/// Both constructors are private and the class is sealed, so the three static instances are
		/// the only ones and can be compared by reference.
		/// </summary>
		private BitDepth()
		{ }

		private BitDepth(int value)
		{
			Value = value;
		}

		/// <summary>
		/// 8-bit depth.
		/// </summary>
		public static BitDepth Bits8
		{
			get { return _Bits8; }
		}

		/// <summary>
		/// 10-bit depth.
		/// </summary>
		public static BitDepth Bits10
		{
			get { return _Bits10; }
		}

		/// <summary>
		/// 12-bit depth.
		/// </summary>
		public static BitDepth Bits12
		{
			get { return _Bits12; }
		}
	}
}
