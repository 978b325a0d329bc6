/*
 * Wraps a native VPX encoder as a video encoder from I420 to the subclass's format. A private copy
 * of the configuration is replaced only when the native encoder accepts a new one. Before each
 * frame, the effective bitrate is pushed down to the native encoder when it differs; that bitrate
 * is the smaller of the user limit and the pipeline limit.
 */
using System;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.Vpx
{
	public abstract class Encoder
		: VideoEncoder
	{
		public abstract Codec Codec { get; }

		private EncoderConfig _Config;
		public EncoderConfig CodecConfig
		{
			get { return _Config.DeepCopy(); }
		}

		private Native _Encoder;
		public override bool ForceKeyFrame
		{
			get
			{
				return _Encoder.ForceKeyFrame;
			}
			set
			{
				_Encoder.ForceKeyFrame = value;
			}
		}

		protected abstract bool IsKeyFrame(DataBuffer buffer);

		public override int MaxOutputBitrate
		{
			get
			{
				var inputBitrate = base.MaxOutputBitrate;
				// Negative means unset. A user value of 500 with a pipeline limit of 800 gives
				// 500, and 500 with a pipeline limit of -1 also gives 500. An unset user value
				// returns the pipeline limit as it is.
				if (_UserSetBitrate >= 0)
				{
					if (inputBitrate >= 0)
					{
						return MathAssistant.Min(_UserSetBitrate, inputBitrate);
					}
					else
					{
						return _UserSetBitrate;
					}
				}
				return inputBitrate;
			}
		}

		public double Quality
		{
			get
			{
				return 1.0 - ((_Config.MaxQuantizer - 31) / 32.0);
			}
			set
			{
				var normalized = ((value < 0) ? 0 : ((value > 1) ? 1 : value));
				// Clamps to 0..1 and maps to a MaxQuantizer from 63 down to 31, so 0.5 gives 31 +
				// 16 = 47, and the getter returns 1 - 16/32 = 0.5. A value the native encoder
				// rejects throws.
				var quantizer = 31 + (int)((1.0 - normalized) * 32);

				if (quantizer != _Config.MaxQuantizer)
				{
					var config = CodecConfig;
					config.MaxQuantizer = quantizer;
					if (SetCodecConfig(config) != 0)
					{
						throw new Exception("Unable to update " + Label + " configuration.");
					}
				}
			}
		}

		/// <summary>
		/// Stays -1 until Bitrate is set, and from then on it caps MaxOutputBitrate.
		/// </summary>
		private int _UserSetBitrate = -1;
		public int Bitrate
		{
			get
			{
				return _Encoder.Bitrate;
			}
			set
			{
				_UserSetBitrate = value;
				_Encoder.Bitrate = _UserSetBitrate;
			}
		}

		public Encoder(VideoFormat outputFormat)
			: base(VideoFormat.I420, outputFormat)
		{
			_Encoder = new Native(true);
			_Encoder.Codec = this.Codec;
			_Config = new EncoderConfig();
			SetCodecConfig(_Config);
		}

		/// <summary>
		/// Keeps a deep copy only when the native call returns 0, so _Config matches the last
		/// settings that were accepted.
		/// </summary>
		public int SetCodecConfig(EncoderConfig config)
		{
			var result = _Encoder.SetEncoderConfig(config.GetNativeConfig());
			if (result == 0)
			{
				_Config = config.DeepCopy();
			}
			return result;
		}

		protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
		{
			var maxOutputBitrate = MaxOutputBitrate;
			// A limit of zero or less leaves the native bitrate unchanged.
			if (maxOutputBitrate > 0 && maxOutputBitrate != _Encoder.Bitrate)
			{
				Log.Debug(Label + " bitrate changing from " + _Encoder.Bitrate + " to " + maxOutputBitrate);
				_Encoder.Bitrate = maxOutputBitrate;
			}

			// Encode the input buffer.
			var outputBuffer = _Encoder.Encode(inputBuffer.ToPlanar(), OutputFormat);
			if (outputBuffer != null)
			{
				if (IsKeyFrame(outputBuffer.DataBuffer))
				{
					Log.Debug(Label + " generated keyframe.");
				}

				frame.AddBuffer(outputBuffer);
				RaiseFrame(frame);
				outputBuffer.DataBuffer.Free();
			}
		}

		protected override void DoDestroy()
		{
			_Encoder.Destroy();
			_Encoder = null;
		}
	}
}
