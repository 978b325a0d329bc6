namespace VALMEBEX.IceLink.Vpx
{
	/// <summary>
	/// VPX error resilient type.
	/// </summary>
	public static class ErrorResilientType
	{
		/// <summary>
		/// VPX_ERROR_RESILIENT_DEFAULT.
		/// </summary>
		public static int Default
		{
			// Properties rather than constants, so callers read the value at run time instead of
			// compiling it into their own code.
			get { return 1; }
		}

		/// <summary>
		/// VPX_ERROR_RESILIENT_PARTITIONS.
		/// </summary>
		public static int Partitions
		{
			get { return 2; }
		}
	}
}
