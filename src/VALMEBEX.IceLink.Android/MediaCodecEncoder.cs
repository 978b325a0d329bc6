/*
 * Encodes raw video frames into a compressed format with an Android MediaCodec instance and raises
 * each output buffer as a VideoFrame. Encode builds the codec on the first frame and rebuilds it
 * whenever frame size or bitrate changes. It then copies all planes of each frame into one input
 * slot with a presentation time. A worker thread running Loop polls output and detects key frames
 * per format. It drops output while a key frame is pending and prefixes H.264 IDR frames with the
 * latest SPS and PPS. DoDestroy clears _encoding, wakes and waits for the worker, then stops and
 * releases the codec.
 */
using System;
using System.Text;

//========================================
// API Namespaces
//========================================

using Android.Media;
using Android.Views;
using Android.OS;
using Java.IO;
using VALMEBEX.IceLink.Vp8;
using Java.Nio;
using JavaSystem = Java.Lang.JavaSystem;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// A MediaCodec based encoder.
    /// </summary>
    public class MediaCodecEncoder : VideoEncoder
	{
		//========================================
		// API Fields
		//========================================

        private MediaCodec _encoder;
        /// <summary>
        /// Copied from each incoming frame and stamped onto every frame Loop raises afterwards.
        /// </summary>
        private long _currentSynchronizationSource;
        private int _losslessCount;
        private int _lossyCount;
        /// <summary>
        /// Requested bitrate in kbps; Encode compares it with _currentBitrate on each frame to
        /// trigger reconfiguration.
        /// </summary>
        private int _bitrate;
        /// <summary>
        /// Size and bitrate the running codec was configured with, checked against each new frame.
        /// </summary>
        private int _currentWidth;
        private int _currentHeight;
        private int _currentBitrate;
        private string _mimeType;
		private int _colorFormat;
        private MediaCodecInfo _encoderInfo;
        /// <summary>
        /// While true, Encode sends a sync request with every frame and Loop drops output until a
        /// key frame appears.
        /// </summary>
        private bool _forceKeyFrame;
        private MediaCodec.BufferInfo _outputBufferInfo = new MediaCodec.BufferInfo();
        /// <summary>
        /// As a dequeue timeout, -1 waits indefinitely; as an output status, -1 means no output is
        /// ready yet.
        /// </summary>
        private const int _infinite = -1;
        private const int InfoTryAgainLater = -1;
		/// <summary>
		/// Time the first frame was queued, from which presentation times are measured; 0 means no
		/// frame has been queued.
		/// </summary>
		private long _startNanos;
        /// <summary>
        /// The latest SPS and PPS seen, prepended to later IDR frames.
        /// </summary>
        private DataBuffer _lastSpsBuffer;
        private DataBuffer _lastPpsBuffer;
		/// <summary>
		/// Volatile, so the worker's unlocked read sees DoDestroy clearing it.
		/// </summary>
		private volatile bool _encoding;
		private ManagedThread _thread;
		private ManagedCondition _condition;
		private System.Threading.ManualResetEventSlim _loopEnded;

		//========================================
		// API Properties
		//========================================

		/// <summary>
		/// The bitrate in kbps.
		/// </summary>
        public int Bitrate
		{
			get { return _bitrate; }
			set { _bitrate = value;  }
		}

		/// <summary>
		/// Gets or sets a value which will request that the encoder emits a key frame.
		/// </summary>
		public override bool ForceKeyFrame
		{
			get { return _forceKeyFrame; }
			set { _forceKeyFrame = value; }
		}
		
		//========================================
		// Member Fields
		//========================================

		private object _stateLock = new object();

		//========================================
		// Constructors
		//========================================

		/// <summary>
		/// Initializes a new instance of the <see cref="MediaCodecEncoder" />. 
		/// </summary>
		/// <param name="encoderInfo">The encoder info.</param>
		/// <param name="inputFormat">The input format.</param>
		/// <param name="outputFormat">The output format.</param>
		public MediaCodecEncoder(MediaCodecInfo encoderInfo, VideoFormat inputFormat, VideoFormat outputFormat) :
			base(inputFormat, outputFormat)
		{
			// Only validates the platform and formats; the codec is built on the first Encode.
			Initialize(encoderInfo, inputFormat, outputFormat);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MediaCodecEncoder" /> using the output format of <paramref name="input" />. 
		/// </summary>
		/// <param name="encoderInfo">The encoder info.</param>
		/// <param name="input">The input.</param>
		/// <param name="outputFormat">The output format.</param>
		public MediaCodecEncoder(MediaCodecInfo encoderInfo, IVideoOutput input, VideoFormat outputFormat) :
			base(input.OutputFormat, outputFormat)
		{
            // Same validation, with the input format taken from the upstream output.
            Initialize(encoderInfo, input.OutputFormat, outputFormat);
		}

        private void Initialize(MediaCodecInfo encoderInfo, VideoFormat inputFormat, VideoFormat outputFormat)
        {
            // Devices below API level 19 fail here, at construction.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Kitkat)
            {
                throw new Exception("Android 4.4 or higher is required to use hardware encoding.");
            }

            // Defaults to 320 kbps until Bitrate is set.
            _bitrate = 320;
            _encoderInfo = encoderInfo;
            
            if (!_encoderInfo.IsEncoder)
            {
                throw new Exception("encoderInfo is not a valid encoder");
            }

            // The mime type comes from the output format and the color format from the input
            // format: the codec consumes raw frames and emits compressed ones.
            _mimeType = MediaCodecUtility.GetMimeType(outputFormat);
            if (_mimeType == null)
            {
                throw new Exception("Invalid input format " + outputFormat.Name);
            }
            if (!MediaCodecUtility.HasMimeType(_encoderInfo, _mimeType))
            {
                throw new Exception("Invalid input format " + inputFormat.Name + " and respective mime type " + _mimeType + " for this encoderInfo");
            }

            _colorFormat = (int)MediaCodecUtility.GetColorFormat(inputFormat);
            if (_colorFormat < 0)
            {
                throw new Exception("Invalid output format " + inputFormat.Name);
            }
            // The codec must list the input color format among its capabilities for this mime
            // type.
            if (!MediaCodecUtility.HasColorFormat(_encoderInfo, _mimeType, (MediaCodecCapabilities)_colorFormat))
            {
                throw new Exception("Invalid output format " + inputFormat.Name);
            }

        }

        /// <summary>
        /// Perform actual destroy.
        /// </summary>
        protected override void DoDestroy()
		{
			// Taking _stateLock also waits out any output buffer Loop is copying under the same
			// lock.
			lock (_stateLock) 
			{
				_encoding = false;
				if (_condition != null)
				{
					_condition.Pulse();
				}
			}
			if (_loopEnded != null)
			{
				// Blocks until the worker has left Loop, so the codec is not stopped while it is
				// still being polled.
				_loopEnded.Wait();
			}
			if (_encoder != null)
			{
				_encoder.Stop();
				_encoder.Release();
				// With the field null, Encode builds a new codec for the next frame.
				_encoder = null;
			}
		}

        /// <summary>
        /// Internal process frame overridable. Guaranteed to be called only once at a time. The optional second buffer property will be set in a split pipeline.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="inputBuffer">The optional buffer.</param>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
		{
			// Remembered so that output raised later by the worker carries this source.
			_currentSynchronizationSource = frame.SynchronizationSource;
			Encode(inputBuffer, OutputFormat);
		}

        /// <summary>
        /// A descriptive label for this object.
        /// </summary>
        public override string Label
        {
			get { return "MediaCodecEncoder" ; }
        }

        private void InitializeMediaCodec(int width, int height)
		{
            MediaFormat mediaInputFormat = MediaFormat.CreateVideoFormat(_mimeType, width, height);

            _encoder = MediaCodec.CreateByCodecName(_encoderInfo.Name);
                
            // Converts kbps to bits per second by multiplying by 1024, e.g. 320 becomes 327680.
            mediaInputFormat.SetInteger(MediaFormat.KeyBitRate, _bitrate * 1024);
            mediaInputFormat.SetInteger(MediaFormat.KeyColorFormat, _colorFormat);
            mediaInputFormat.SetInteger(MediaFormat.KeyFrameRate, 30);
            // 1800 seconds between I-frames, so key frames come mainly from the explicit sync
            // requests.
            mediaInputFormat.SetInteger(MediaFormat.KeyIFrameInterval, 1800);
            // Declares the input tightly packed: row stride equal to width and planes of exactly
            // height rows.
            mediaInputFormat.SetInteger("stride", width);
            mediaInputFormat.SetInteger("slice-height", height);
            
            
            _currentWidth = width;
            _currentHeight = height;
            _currentBitrate = _bitrate;
            // Encode flag with no surface: raw frames are queued as byte buffers.
            _encoder.Configure(mediaInputFormat, null, null, MediaCodecConfigFlags.Encode);
            
            _encoder.Start();

            lock (_stateLock)
            {
                // Set before the thread starts so Loop does not exit at once.
                _encoding = true;
            }
            _condition = new ManagedCondition();
            _loopEnded = new System.Threading.ManualResetEventSlim();
            // The lambda reads _loopEnded when it runs; the event was created on the line above.
            _thread = new ManagedThread((th) => { Loop(th); _loopEnded.Set(); });
            _thread.Start();
        }

        /// <summary>
        /// Encodes the specified input buffer.
        /// </summary>
        /// <param name="inputBuffer">The input buffer.</param>
		/// <param name="outputFormat">The output format.</param>
        public void Encode(VideoBuffer inputBuffer, VideoFormat outputFormat)
        {
            try
            {
                if (_encoder != null)
                {
                    // A change in size or bitrate tears the codec down first. For example, Bitrate
                    // going from 320 to 500 rebuilds it at 512000 bps.
                    if (inputBuffer.Width != _currentWidth || inputBuffer.Height != _currentHeight || _bitrate != _currentBitrate)
                    {
                        // Ends the loop of this codec before it stops and releases the codec.
                        DoDestroy();
                    }
                }

                _currentWidth = inputBuffer.Width;
                _currentHeight = inputBuffer.Height;
                _currentBitrate = _bitrate;

                if (_encoder == null)
                {
                    // A freshly built codec must start its output with a key frame.
                    InitializeMediaCodec(_currentWidth, _currentHeight);
                    _forceKeyFrame = true;
                }

                if (_forceKeyFrame)
                {
                    Bundle keyFrameBundle = new Bundle();
                    // "request-sync" asks the running encoder for a sync frame soon; it is resent
                    // on every frame until Loop clears the flag.
                    keyFrameBundle.PutInt("request-sync", 0);
                    _encoder.SetParameters(keyFrameBundle);
                }

                QueueFrame(inputBuffer.DataBuffers);
            }
            catch (Exception ex)
            {
                DoDestroy();
                Log.Error("MediaCodec encode failed for " + _mimeType + " \n" + ex.Message, ex);
            }
        }

        private void QueueFrame(DataBuffer[] planes)
        {
            var inputBufferIndex = -1;
            // A negative timeout blocks until an input slot is free.
            while (inputBufferIndex < 0)
            {
                inputBufferIndex = _encoder.DequeueInputBuffer(_infinite);

            }

            //Get receiving buffer
            ByteBuffer input;
            if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
            {
                input = _encoder.GetInputBuffers()[inputBufferIndex];
            }
            else
            {
                input = _encoder.GetInputBuffer(inputBufferIndex);
            }

            //Calculate needed capacity
            int capacity = 0;
            // The total length of all planes, e.g. I420 at 640x480 is 307200 + 76800 + 76800 =
            // 460800 bytes.
            foreach (DataBuffer plane in planes)
            {
                capacity += plane.Length;
            }

            input.Position(0);
            
            input.Limit(capacity);

            //Put planes
            foreach (DataBuffer plane in planes)
            {
                input.Put(plane.ToArray());
            }

            input.Position(0);

			//Set timestamp
			long pts = 0;
			// The first frame gets time 0 and fixes the start point.
			if (_startNanos == 0) {
				_startNanos = JavaSystem.NanoTime ();
			} else {
				// Nanoseconds are converted to microseconds and floored to a multiple of 33333 µs.
				// For example, 70 ms elapsed gives 70000 µs, which becomes 66666.
				pts = (JavaSystem.NanoTime () - _startNanos) / 1000 / 33333 * 33333;
			}
            
            _encoder.QueueInputBuffer(inputBufferIndex, 0, capacity, pts, 0);
        }

      
		private void Loop(ManagedThread thread)
		{
			// Runs on the worker thread until DoDestroy clears _encoding.
			while (_encoding)
			{
                thread.LoopBegin();
				// A timeout of 0 polls without blocking.
				var encoderStatus = _encoder.DequeueOutputBuffer(_outputBufferInfo, 0);
                if (encoderStatus >= 0)
				{
					DataBuffer dataBuffer = null;

					// Serialize dequeue and release calls (avoid spurious "already released" exceptions).
					lock (_stateLock)
                    {
    					ByteBuffer outputDirectBuffer; 
                        if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
                        {
                            outputDirectBuffer = _encoder.GetOutputBuffers()[encoderStatus];
                        }
                        else
                        {
                            outputDirectBuffer = _encoder.GetOutputBuffer(encoderStatus);
                        }
                        // Position and limit restrict reads to the valid region reported in
                        // _outputBufferInfo.
                        outputDirectBuffer.Position(_outputBufferInfo.Offset);
                        outputDirectBuffer.Limit(_outputBufferInfo.Offset + _outputBufferInfo.Size);
                        //Copy data to empty buffer
                        dataBuffer = DataBuffer.Allocate(_outputBufferInfo.Size);
                        // Bytes are copied out before the slot is released back to the codec.
                        outputDirectBuffer.Get(dataBuffer.Data);


                        _encoder.ReleaseOutputBuffer(encoderStatus, false);

                        // The format name picks which parser decides whether the output is a key
                        // frame.
                        bool isH264 = OutputFormat.Name == VideoFormat.H264Name;
                        bool isVp8 = OutputFormat.Name == VideoFormat.Vp8Name;
                        bool isVp9 = OutputFormat.Name == VideoFormat.Vp9Name;

                        bool keyFrame = false;
                        if (isVp8) {
                            //VP8 key frame detection
                            keyFrame = VALMEBEX.IceLink.Vp8.Utility.IsKeyFrame(dataBuffer);
                        } else if (isVp9) {
                            keyFrame = VALMEBEX.IceLink.Vp9.Utility.IsKeyFrame(dataBuffer);
                        } else if (isH264) {
                            //H.264 key frame detection

                            keyFrame = VALMEBEX.IceLink.H264.Utility.IsKeyFrame(dataBuffer);
                        } else {
                            //Other format, can't detect, use codec signal
                            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                            {
                                // Formats without a parser rely on the codec's flag: KeyFrame on
                                // Lollipop and newer, SyncFrame before.
                                keyFrame = ((_outputBufferInfo.Flags & MediaCodecBufferFlags.KeyFrame) > 0);
                            }
                            else
                            {
                                keyFrame = ((_outputBufferInfo.Flags & MediaCodecBufferFlags.SyncFrame) > 0);
                            }
                        }
                        
                        //Skip generated packets until a key frame is generated
                        if (_forceKeyFrame && !keyFrame)
                        {
                            // While a key frame is pending, non-key output is discarded and never
                            // raised.
                            continue;
                        }
                        // The first key frame clears the request, so Encode stops sending sync
                        // requests.
                        _forceKeyFrame = false;


                        //Merge SPS and PPS
                        if (isH264 && keyFrame)
                        {
                            Log.Debug("Encoder generated keyframe.");

                            // SPS and PPS buffers are cached here and are still raised as frames
                            // of their own below.
                            if (VALMEBEX.IceLink.H264.Utility.IsSps(dataBuffer))
                            {
                                _lastSpsBuffer = dataBuffer;
                            }
                            else if (VALMEBEX.IceLink.H264.Utility.IsPps(dataBuffer))
                            {
                                _lastPpsBuffer = dataBuffer;
                            }
							else if(VALMEBEX.IceLink.H264.Utility.IsIdr(dataBuffer)) {
								// An IDR frame is prefixed with the cached headers. With SPS 12
								// bytes, PPS 4 and IDR 5000, the result is 5016 bytes: SPS at 0,
								// PPS at 12, IDR at 16.
								int size = dataBuffer.Length;
								if(_lastSpsBuffer != null) {
									size += _lastSpsBuffer.Length;
								}
								if(_lastPpsBuffer != null) {
									size += _lastPpsBuffer.Length;
								}
								// With no cached SPS or PPS the sizes match and the IDR passes
								// unchanged.
								if(size != dataBuffer.Length) {
									DataBuffer buffer = DataBuffer.Allocate(size);
									int offset = 0;
									if(_lastSpsBuffer != null) {
										buffer.Write(_lastSpsBuffer, offset);
										offset += _lastSpsBuffer.Length;
									}
									if(_lastPpsBuffer != null) {
										buffer.Write(_lastPpsBuffer, offset);
										offset += _lastPpsBuffer.Length;
									}
									buffer.Write(dataBuffer, offset);
									dataBuffer = buffer;
								}
							}
                        }

					}
					//Send data
					if (dataBuffer != null) {
						// Uses the size and synchronization source current when the frame is
						// raised.
						VideoFrame frame = new VideoFrame(new VideoBuffer(_currentWidth, _currentHeight, dataBuffer, OutputFormat));
						frame.SynchronizationSource = _currentSynchronizationSource;
						RaiseFrame(frame);
					}
				}
				else if (encoderStatus == InfoTryAgainLater)
				{
                        lock (_condition)
                        {
                            // Waits up to 1 ms or until DoDestroy pulses, so the loop doesn't spin
                            // while no output is ready.
                            _condition.Halt(1);
                        }
				}
                thread.LoopEnd();
            }
        }
        
	}
}
