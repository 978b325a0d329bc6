namespace VALMEBEX.IceLink.Vpx
{
	/// <summary>
	/// A VPX decoder.
	/// </summary>
	public abstract class Decoder
		: VideoDecoder
	{
		/// <summary>
		/// Codec.
		/// </summary>
		public abstract Codec Codec { get; }

		/// <summary>
		/// Set to null by DoDestroy, so NeedsKeyFrame and decoding must not be used after the
		/// decoder is destroyed.
		/// </summary>
		private Native _Decoder;
		/// <summary>
		/// Gets a value indicating whether or not the VPX decoder needs a keyframe
		/// in order to decode a frame. 
		/// </summary>
		public bool NeedsKeyFrame
		{
			get { return _Decoder.NeedsKeyFrame; }
			private set { _Decoder.NeedsKeyFrame = value; }
		}

		/// <summary>
		/// Create a VPX decoder.
		/// </summary>
		public Decoder(VideoFormat inputFormat)
			: base(inputFormat, VideoFormat.I420)
		{
			_Decoder = new Native(false);
			// Codec is abstract and read here, during base construction, so overrides must return
			// a constant and not depend on fields set in a subclass constructor.
			_Decoder.Codec = this.Codec;
		}

		/// <summary>
		/// Processes video frames.
		/// </summary>
		/// <param name="frame">The frame to process.</param>
		/// <param name="inputBuffer">The buffer to process.</param>
		protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
		{
			base.DoProcessFrame(frame, inputBuffer);

			// While DelayDecode is true, frames pass through base processing only; nothing is
			// decoded and no keyframe is requested.
			if (!DelayDecode)
			{
				// Decode the input buffer.
				var outputBuffer = _Decoder.Decode(inputBuffer, OutputFormat);
				if (outputBuffer != null)
				{
					frame.AddBuffer(outputBuffer);
					RaiseFrame(frame);
					// The decoded data is freed as soon as RaiseFrame returns, so handlers must
					// not keep it past the call.
					outputBuffer.DataBuffer.Free();
				}

				// If the decoder needs a keyframe, request one.
				if (NeedsKeyFrame)
				{
					// Checked after every decode, including ones with no output, so a request goes
					// out for each frame until a keyframe arrives.
					SendKeyFrameRequest(Label + " needs a keyframe.");
				}
			}
		}

		/// <summary>
		/// Destroys the native objects.
		/// </summary>
		protected override void DoDestroy()
		{
			_Decoder.Destroy();
			_Decoder = null;
		}
	}
}
