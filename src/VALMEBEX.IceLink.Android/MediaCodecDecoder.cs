/*
 * Decodes compressed video through an Android MediaCodec instance and raises the decoded raw
 * frames. Decode creates the codec and a worker thread on first use, then pushes each encoded
 * buffer into a codec input slot. On the worker, Loop polls for output, copies each decoded buffer
 * and converts the Qualcomm tiled layout when the codec reports it. It then raises the result as a
 * VideoFrame. Format-changed events update the dimensions, stride and color format that later
 * output relies on. The flag _decoding, _stateLock, _condition and _loopEnded let DoDestroy stop
 * the worker before the codec is stopped and released.
 */
using System;
using System.Collections.Generic;

//========================================
// API Namespaces
//========================================

using Android.Media;
using Android.Views;
using Android.OS;
using Java.Nio;

//========================================
// Presentation Namespaces
//========================================

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// A MediaCodec based decoder.
    /// </summary>
	public class MediaCodecDecoder : VideoDecoder
	{
		//========================================
		// API Fields
		//========================================

        private MediaCodec _decoder;
        /// <summary>
        /// Mime type taken from the input format; it configures the codec and appears in error
        /// logs.
        /// </summary>
        private string _mimeType;
        /// <summary>
        /// Decoded dimensions start at 640x480 for configuring the codec and are replaced by the
        /// codec's reported size on each format change.
        /// </summary>
        private int _currentWidth;
        private int _currentHeight;
        /// <summary>
        /// Stride and slice height come from the codec's output format and are 0 when the format
        /// omits them; a stride of 0 makes Loop estimate one from the buffer size.
        /// </summary>
        private int _currentStride;
        private int _currentSliceHeight;
        private MediaCodecInfo _decoderInfo;
        /// <summary>
        /// Expected output color format; Loop overwrites it with whatever the codec reports, and
        /// that value decides whether tiled conversion runs.
        /// </summary>
        private MediaCodecCapabilities _colorFormat;
		/// <summary>
		/// Loop sets this for every dequeue status that is neither a buffer nor a format change;
		/// only the property reads or clears it.
		/// </summary>
		private bool _needsKeyFrame;
		/// <summary>
		/// Keeps the worker loop running; DoDestroy clears it under _stateLock.
		/// </summary>
		private bool _decoding;
		private ManagedThread _thread;
		/// <summary>
		/// Lets DoDestroy wake the worker out of its 1 ms wait when no output is ready.
		/// </summary>
		private ManagedCondition _condition;
		/// <summary>
		/// The worker signals this after Loop returns, so DoDestroy can wait for the thread before
		/// releasing the codec.
		/// </summary>
		private System.Threading.ManualResetEventSlim _loopEnded;

		//========================================
		// API Properties
		//========================================

		/// <summary>
		/// Gets or sets a value which will request that the decoder sends
		/// a intra frame.
		/// </summary>
		public bool NeedsKeyFrame
		{
			get { return _needsKeyFrame; }
			set { _needsKeyFrame = value; }
		}

        /// <summary>
        /// A descriptive label for this object.
        /// </summary>
		public override string Label
		{
			get { return "MediaCodecDecoder"; }
		}

		//========================================
		// Member Fields
		//========================================

        private MediaCodec.BufferInfo outputBufferInfo = new MediaCodec.BufferInfo();

		/// <summary>
		/// Guards _decoding between DoDestroy and InitializeMediaCodec.
		/// </summary>
		private object _stateLock = new object();

        //========================================
        // Constructors
        //========================================

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaCodecDecoder" />. 
        /// </summary>
        /// <param name="decoderInfo">The decoder info.</param>
        /// <param name="inputFormat">The input format.</param>
        /// <param name="outputFormat">The output format.</param>
        public MediaCodecDecoder(MediaCodecInfo decoderInfo, VideoFormat inputFormat, VideoFormat outputFormat) :
            base(inputFormat, outputFormat)
        {
            // Only validates the platform and formats, and throws if they are unsupported; the
            // codec itself is built on the first Decode.
            Initialize(decoderInfo, inputFormat, outputFormat);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaCodecDecoder" />. 
        /// </summary>
        /// <param name="decoderInfo">The decoder info.</param>
        /// <param name="input">The input.</param>
        /// <param name="outputFormat">The output format.</param>
        public MediaCodecDecoder(MediaCodecInfo decoderInfo, IVideoOutput input, VideoFormat outputFormat) :
            base(input.OutputFormat, outputFormat)
        {
            // Same validation, with the input format taken from the upstream output.
            Initialize(decoderInfo, input.OutputFormat, outputFormat);
        }

        private void Initialize(MediaCodecInfo decoderInfo, VideoFormat inputFormat, VideoFormat outputFormat)
        {
            // Devices below API level 19 fail here, at construction.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Kitkat)
            {
                throw new Exception("Android 4.4 or higher is required to use hardware encoding.");
            }

            _currentWidth = 640;
            _currentHeight = 480;
            _currentStride = 0;
            _currentSliceHeight = 0;
            _decoderInfo = decoderInfo;
            // Rejects a codec info whose IsEncoder flag is set.
            if (_decoderInfo.IsEncoder)
            {
                throw new Exception("decoderInfo is not a valid encoder");
            }

            // A null mime type means the input format has no MediaCodec counterpart.
            _mimeType = MediaCodecUtility.GetMimeType(inputFormat);
            if (_mimeType == null)
            {
                throw new Exception("Invalid input format " + inputFormat.Name);
            }
            if (!MediaCodecUtility.HasMimeType(_decoderInfo, _mimeType))
            {
                throw new Exception("Invalid input format " + inputFormat.Name + " and respective mime type " + _mimeType + " for this decoderInfo");
            }

            _colorFormat = MediaCodecUtility.GetColorFormat(outputFormat);
            if (_colorFormat < 0)
            {
                throw new Exception("Invalid output format " + outputFormat.Name);
            }
            // The codec must list this color format among its capabilities for the mime type.
            if (!MediaCodecUtility.HasColorFormat(_decoderInfo, _mimeType, _colorFormat))
            {
                throw new Exception("Invalid output format " + outputFormat.Name);
            }

            _decoding = true;
        }

        /// <summary>
        /// Perform actual destroy.
        /// </summary>
        protected override void DoDestroy()
		{
			// Clearing the flag and pulsing under the same lock lets a worker halted in its 1 ms
			// wait see the stop promptly.
			lock (_stateLock)
			{
				_decoding = false;
				if (_condition != null)
				{
					_condition.Pulse();
				}
			}
			if (_loopEnded != null)
			{
				// Blocks until the worker has left Loop, because Loop keeps dequeuing from the
				// codec until then.
				_loopEnded.Wait();
			}
			if (_decoder != null)
			{
				_decoder.Stop();
				_decoder.Release();
				// With the field null, the next Decode builds a fresh codec and worker.
				_decoder = null;
			}
		}

        /// <summary>
        /// Internal process frame overridable. Guaranteed to be called only once at a time. The optional second buffer property will be set in a split pipeline.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="buffer">The optional buffer.</param>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer buffer)
        {
            // Only the buffer is decoded; the frame argument is not used.
            Decode(buffer);
        }

        /// <summary>
        /// Detect a key frame.
        /// </summary>
        /// <param name="dataBuffer">The buffer.</param>
        /// <returns>True</returns>
        protected override bool IsKeyFrame(DataBuffer dataBuffer)
        {
            // Every buffer is reported as a key frame, whatever its content.
            return true;
        }

        private void InitializeMediaCodec()
        {
            // The size comes from the current fields, which are 640x480 before any format change;
            // the codec reports the real size later through a format-changed status.
            MediaFormat mediaInputFormat = MediaFormat.CreateVideoFormat(_mimeType, _currentWidth, _currentHeight);
            mediaInputFormat.SetInteger(MediaFormat.KeyColorFormat, (int) _colorFormat);

            _decoder = MediaCodec.CreateByCodecName(_decoderInfo.Name);
            // A null surface makes decoded output come back in byte buffers, which Loop copies
            // out.
            _decoder.Configure(mediaInputFormat, null, null, 0);
            _condition = new ManagedCondition();
            // The lambda reads _loopEnded when it runs, so the event is created before Start
            // below.
            _thread = new ManagedThread((th) => { Loop(th); _loopEnded.Set(); });
            _decoder.Start();
            lock (_stateLock)
            {
                _decoding = true;
            }
            _loopEnded = new System.Threading.ManualResetEventSlim();
            // The thread starts last, so Loop sees a started codec and _decoding already true.
            _thread.Start();
        }


        /// <summary>
        /// Decodes the specified input buffer.
        /// </summary>
        /// <param name="inputBuffer">The input buffer.</param>
        public void Decode(VideoBuffer inputBuffer)
		{
			try
			{
                //Initialize mediacodec if not the case
                if (_decoder == null)
                {
                    // The first Decode builds the codec and worker. So does the first Decode after
                    // a failure destroyed them.
                    InitializeMediaCodec();
                }
                
                //Queue the single plane holding the encoded frame
                DataBuffer[] planes = inputBuffer.DataBuffers;
                // Extra planes are only logged; decoding continues with the first plane alone.
                if (planes.Length > 1)
                {
                    Log.Error("VideoBuffer must contain a single plane packed with all planes of the given video format.");
                }

                QueueEncodedFrame(planes[0]);
			}
			catch (Exception ex)
			{
                // Any failure tears down the worker and codec, and the error is logged rather than
                // rethrown.
                DoDestroy();
				Log.Error("MediaCodec decode failed for " + _mimeType + "\n" + ex.Message, ex);
			}
		}

		//========================================
		// Utility Methods
		//========================================



        private void QueueEncodedFrame(DataBuffer encodedFrame)
        {
            var inputBufferIndex = -1;
            while (inputBufferIndex < 0)
            {
                // A negative timeout waits until an input slot is free; the loop repeats while the
                // codec still returns a negative index.
                inputBufferIndex = _decoder.DequeueInputBuffer(infinite);

            }

            //Get receiving buffer
            ByteBuffer input;
            // Before Lollipop, input buffers are only reachable as an array indexed by slot.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
            {
                input = _decoder.GetInputBuffers()[inputBufferIndex];
            }
            else
            {
                input = _decoder.GetInputBuffer(inputBufferIndex);
            }
            input.Position(0);
            
            // The limit caps the writable region at the frame length before the whole frame is
            // copied in.
            input.Limit(encodedFrame.Length);
            input.Put(encodedFrame.ToArray());

            input.Position(0);
            
            // Presentation time and flags are both 0; each encoded frame is queued whole.
            _decoder.QueueInputBuffer(inputBufferIndex, 0, encodedFrame.Length, 0, 0);
        }


        private void Loop(ManagedThread thread)
		{
			// Runs on the worker thread, reads _decoding without the lock, and exits once
			// DoDestroy clears it.
			while (_decoding)
			{
                thread.LoopBegin();

                DataBuffer scratchBuffer = null;

                // A timeout of 0 polls without blocking; the result is a slot index or a negative
                // status.
                var outputBufferIndex = _decoder.DequeueOutputBuffer(outputBufferInfo, 0);
			    if (outputBufferIndex >= 0)
				{
                    ByteBuffer outputDirectBuffer;
                    if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
                    {
                        outputDirectBuffer = _decoder.GetOutputBuffers()[outputBufferIndex];
                    } 
                    else 
                    {
                        outputDirectBuffer = _decoder.GetOutputBuffer(outputBufferIndex);
                    }
				    // Position and limit restrict reads to the valid region reported in
				    // outputBufferInfo.
				    outputDirectBuffer.Position(outputBufferInfo.Offset);
				    outputDirectBuffer.Limit(outputBufferInfo.Offset + outputBufferInfo.Size);

					//Convert data format
					int stride = _currentStride > 0 ? _currentStride : (int)(outputBufferInfo.Size / (1.5 * _currentWidth));

					// scratchBuffer is reset to null at the top of each pass, so a buffer of the
					// reported size is allocated for every output.
					if (scratchBuffer == null || scratchBuffer.Length != outputBufferInfo.Size)
					{
						scratchBuffer = DataBuffer.Allocate(outputBufferInfo.Size);
					}
					outputDirectBuffer.Get(scratchBuffer.Data);


                    // The slot is handed back only after its bytes were copied, since the
                    // ByteBuffer belongs to the codec again after release.
                    _decoder.ReleaseOutputBuffer(outputBufferIndex, false);

					
					// Conversion runs only after a format change reported the tiled format. The
					// copied bytes are replaced by a width*height*1.5 buffer, e.g. 460800 bytes
					// for 640x480.
					if(_colorFormat == (MediaCodecCapabilities)QOMX_COLOR_FormatYUV420PackedSemiPlanar64x32Tile2m8ka) {
                        DataBuffer convertedBuffer = DataBuffer.Allocate((int)(_currentWidth * _currentHeight * 1.5));
                        ConvertQcomYuv420PackedSemiPlanar64x32Tile2m8kaToYuv420PackedSemiPlanar(scratchBuffer, convertedBuffer, _currentWidth, _currentHeight, stride, true);
                        scratchBuffer = convertedBuffer;
                    }
					// The frame is tagged with the decoder's declared OutputFormat, even when the
					// codec's actual color format differs and no conversion applies.
					VideoFrame frame = new VideoFrame(new VideoBuffer(_currentWidth, _currentHeight, scratchBuffer, OutputFormat));
					RaiseFrame(frame);
				}
				else if (outputBufferIndex == InfoOutputFormatChanged)
				{
					// Subsequent data will conform to new format.
					MediaFormat actualOutputFormat = _decoder.OutputFormat;
					// The new width and height apply to all later frames and conversions.
					_currentWidth = actualOutputFormat.GetInteger(MediaFormat.KeyWidth);
					_currentHeight = actualOutputFormat.GetInteger(MediaFormat.KeyHeight);
                    // The stride and slice-height keys are optional; 0 records their absence.
                    _currentStride = actualOutputFormat.ContainsKey("stride") ? actualOutputFormat.GetInteger("stride") : 0;
                    _currentSliceHeight = actualOutputFormat.ContainsKey("slice-height") ? actualOutputFormat.GetInteger("slice-height") : 0;

					int actualColorFormat = actualOutputFormat.GetInteger(MediaFormat.KeyColorFormat);
					if (actualColorFormat != (int)_colorFormat)
					{
						// The tiled format is accepted with a warning because Loop converts it;
						// any other mismatch is only logged as an error.
						if (actualColorFormat == QOMX_COLOR_FormatYUV420PackedSemiPlanar64x32Tile2m8ka)
						{
							Log.Warn("Unexpected color format: " + actualColorFormat + ". Format will be converted.");
						}
						else
						{
							Log.Error("Unexpected color format: " + actualColorFormat + ". Output may be incorrect.");
						}
					}
					// The reported format is adopted whatever it is, so the tiled check in the
					// buffer branch follows the codec.
					_colorFormat = (MediaCodecCapabilities)actualColorFormat;
				}
				else 
				{
					// Other negative statuses skip the wait and only set the key-frame flag.
					if (outputBufferIndex == InfoTryAgainLater)
					{
						lock (_condition)
						{
							// Waits up to 1 ms or until DoDestroy pulses, so the loop doesn't spin
							// while no output is ready.
							_condition.Halt(1);
						}
					}
					_needsKeyFrame = true;
				}
				thread.LoopEnd ();
			}
		}

		/// <summary>
		/// These match MediaCodec's INFO_OUTPUT_FORMAT_CHANGED and INFO_TRY_AGAIN_LATER status
		/// codes.
		/// </summary>
		private const int InfoOutputFormatChanged = -2;
		private const int InfoTryAgainLater = -1;
		/// <summary>
		/// Passed as the input dequeue timeout; a negative value waits indefinitely.
		/// </summary>
		private static int infinite = -1;
		private static int QOMX_COLOR_FormatYUV420PackedSemiPlanar64x32Tile2m8ka = 0x7FA30C03;
		/// <summary>
		/// Tiles are 64x32 bytes (2048). Four tiles form the 8192-byte group that the luma plane
		/// size is rounded up to.
		/// </summary>
		private static int QCOM_TILE_WIDTH = 64;
		private static int QCOM_TILE_HEIGHT = 32;
		private static int QCOM_TILE_SIZE = QCOM_TILE_WIDTH * QCOM_TILE_HEIGHT;
		private static int QCOM_TILE_GROUP_SIZE = 4 * QCOM_TILE_SIZE;

		/// <summary>
		/// Rebuilds contiguous luma and chroma from the tiled layout. Luma tiles start at offset 0
		/// and chroma tiles at ySize. Each inner pass copies two luma lines and one chroma line.
		/// The height parameter drops by 32 per tile row, so the last tile row copies only its
		/// leftover lines.
		/// </summary>
		private void ConvertQcomYuv420PackedSemiPlanar64x32Tile2m8kaToYuv420PackedSemiPlanar(DataBuffer src, DataBuffer dst, int width, int height, int stride, bool deinterleave)
		{
			// Tile counts round up. Width 640 gives 10 tiles across; height 480 gives 15 luma tile
			// rows, and its 240 chroma lines give 8 chroma tile rows.
			int numOfTilesWidth = ((width - 1) / QCOM_TILE_WIDTH) + 1;
			// Addition binds before &, so this rounds the tile count up to an even number, e.g. 11
			// becomes 12 and 10 stays 10.
			int uvOffset = numOfTilesWidth + 1 & -2;
			int numOfTilesHeight = ((height - 1) / QCOM_TILE_HEIGHT) + 1;
			int numOfUVTilesHeight = (((height / 2) - 1) / QCOM_TILE_HEIGHT) + 1;
			int ySize = (uvOffset * numOfTilesHeight) * QCOM_TILE_SIZE;
			// Luma size is rounded up to whole 8192-byte groups. 10*15*2048 = 307200 leaves a
			// remainder of 4096, so ySize becomes 311296, where the chroma tiles begin.
			if ((ySize % QCOM_TILE_GROUP_SIZE) != 0)
			{
				ySize = (((ySize - 1) / QCOM_TILE_GROUP_SIZE) + 1) * QCOM_TILE_GROUP_SIZE;
			}
			int sample = width * height;
			// Destination chroma begins right after the width*height luma bytes.
			int nv21UVOffset = sample;

			for (int tileRow = 0; tileRow < numOfTilesHeight; tileRow++)
			{
				int tileRemainingWidth = width;
				for (int tileCol = 0; tileCol < numOfTilesWidth; tileCol++)
				{
					int tileOffset = GetQcomTilePosition(tileCol, tileRow, uvOffset, numOfTilesHeight) * QCOM_TILE_SIZE;
					// Two luma tile rows share one chroma tile row, hence tileRow / 2.
					int uvTileOffset = ySize + (GetQcomTilePosition(tileCol, tileRow / 2, uvOffset, numOfUVTilesHeight) * QCOM_TILE_SIZE);
					// Odd luma tile rows read the second half of the shared chroma tile.
					if ((tileRow & 1) != 0)
					{
						uvTileOffset += (QCOM_TILE_SIZE / 2);
					}

					// The last tile column may be narrower than 64 pixels, so only its remaining
					// width is copied.
					int tileRemainingW = tileRemainingWidth;
					if (tileRemainingW > QCOM_TILE_WIDTH)
					{
						tileRemainingW = QCOM_TILE_WIDTH;
					}
					int tileRemainingH = height;
					if (tileRemainingH > QCOM_TILE_HEIGHT)
					{
						tileRemainingH = QCOM_TILE_HEIGHT;
					}

					int dstPos = ((tileRow * QCOM_TILE_HEIGHT) * stride) + (tileCol * QCOM_TILE_WIDTH);
					// Luma row r maps to chroma row r/2, which starts stride bytes per chroma row
					// past the luma plane, at the same column.
					int dstPosUv = sample + dstPos / stride * stride / 2 + (dstPos % stride);
					int sizeUV = tileRemainingH / 2;
					// A full 32-line tile takes 16 passes.
					while (sizeUV-- > 0)
					{
						dst.Write(src.Subset(tileOffset, tileRemainingW), dstPos);
						// Rows inside a source tile are 64 bytes apart whatever width is copied.
						tileOffset += QCOM_TILE_WIDTH;
						dstPos += stride;

						dst.Write(src.Subset(tileOffset, tileRemainingW), dstPos);
						tileOffset += QCOM_TILE_WIDTH;
						dstPos += stride;

						if (deinterleave)
						{
							// Each two-byte chroma pair is written at an index that begins at half
							// the chroma offset and advances by one per pair.
							int nv12UVPos = (dstPosUv - sample) / 2;
							for (int uvBufferPos = 0; uvBufferPos < tileRemainingW; uvBufferPos += 2)
							{
								dst.Write16(src.Read16(uvTileOffset + uvBufferPos), nv21UVOffset + nv12UVPos);
								nv12UVPos++;
							}
						}
						else
						{
							// Without deinterleaving, the chroma row keeps its interleaved order
							// at the computed chroma offset.
							dst.Write(src.Subset(uvTileOffset, tileRemainingW), dstPosUv);
						}
						uvTileOffset += QCOM_TILE_WIDTH;
						dstPosUv += stride;
					}
					// This can go negative after the last column; it only caps the width of later
					// tiles.
					tileRemainingWidth -= QCOM_TILE_WIDTH;
				}
				height -= QCOM_TILE_HEIGHT;
			}
		}

		/// <summary>
		/// Maps tile (x, y) to its storage index, with w the padded tiles per row. Pairs of rows
		/// are stored in a zigzag: with w=10, x=0..3 on row 0 gives 0,1,6,7 and on row 1 gives
		/// 2,3,4,5. When h is odd its last row is stored linearly, e.g. y=14, h=15 gives x+140.
		/// </summary>
		private static int GetQcomTilePosition(int x, int y, int w, int h)
		{
			int pos = x + ((y & -2) * w);
			if ((y & 1) != 0)
			{
				pos += ((x & -4) + 2);
			}
			else if (((h & 1) == 0) || (y != (h - 1)))
			{
				pos += (((x + 2) & -4));
			}
			return pos;
		}

    }
}
