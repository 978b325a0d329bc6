using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A media format, known by its name.
    /// </summary>
    public abstract class MediaFormatBase
    {
        /// <summary>
        /// Gets or sets the format name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets whether the other format is the same format.
        /// </summary>
        public virtual bool IsEquivalent(MediaFormatBase format)
        {
            // Names compare ignoring case. A null argument gives false, and a null Name matches
            // only another null Name.
            return format != null && string.Equals(Name, format.Name, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Media data in one format, held in one or more data buffers.
    /// </summary>
    public abstract class MediaBuffer<TFormat>
        where TFormat : MediaFormatBase
    {
        /// <summary>
        /// Gets or sets the format of the data.
        /// </summary>
        public TFormat Format { get; set; }

        /// <summary>
        /// Gets or sets the data buffers (planes).
        /// </summary>
        public DataBuffer[] DataBuffers { get; set; }

        /// <summary>
        /// Gets the first data buffer.
        /// </summary>
        public DataBuffer DataBuffer
        {
            // Throws if DataBuffers is null or empty.
            get { return DataBuffers[0]; }
        }

        /// <summary>
        /// Adds a reference to every data buffer.
        /// </summary>
        public void Keep()
        {
            foreach (var dataBuffer in DataBuffers)
            {
                // Each Keep must be matched by one Free. A null DataBuffers throws.
                dataBuffer.Keep();
            }
        }

        /// <summary>
        /// Drops a reference from every data buffer.
        /// </summary>
        public void Free()
        {
            foreach (var dataBuffer in DataBuffers)
            {
                dataBuffer.Free();
            }
        }
    }

    /// <summary>
    /// A media frame: the buffers that the pipes along its way added, the newest last.
    /// </summary>
    public abstract class MediaFrame<TBuffer, TFormat>
        where TBuffer : MediaBuffer<TFormat>
        where TFormat : MediaFormatBase
    {
        /// <summary>
        /// Locked on every read and add, so a frame can gain buffers on one thread while others
        /// read it.
        /// </summary>
        private readonly List<TBuffer> _Buffers = new List<TBuffer>();

        /// <summary>
        /// Gets the buffers, the newest last.
        /// </summary>
        public TBuffer[] Buffers
        {
            get
            {
                lock (_Buffers)
                {
                    // Returns a copy, so callers can iterate without the lock while buffers are
                    // added.
                    return _Buffers.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets or sets the system timestamp, or -1.
        /// </summary>
        public long SystemTimestamp { get; set; } = -1;

        /// <summary>
        /// Gets or sets the synchronization source.
        /// </summary>
        public long SynchronizationSource { get; set; } = -1;

        /// <summary>
        /// Adds a buffer.
        /// </summary>
        public void AddBuffer(TBuffer buffer)
        {
            lock (_Buffers)
            {
                _Buffers.Add(buffer);
            }
        }

        /// <summary>
        /// Gets the newest buffer in the given format, or the newest buffer if none is.
        /// </summary>
        public TBuffer GetBuffer(TFormat format)
        {
            // Takes the snapshot once, so a concurrent AddBuffer cannot shift the indexes during
            // the walk.
            var buffers = Buffers;
            // Walks backward so the newest matching buffer wins over older ones.
            for (var i = buffers.Length - 1; i >= 0; i--)
            {
                // Buffers without a format are skipped. Because the base IsEquivalent returns
                // false for null, a null format always falls through to the newest buffer.
                if (buffers[i].Format != null && buffers[i].Format.IsEquivalent(format))
                {
                    return buffers[i];
                }
            }
            // With no buffers this is null, and DoProcessFrame then receives a null input buffer.
            return buffers.Length == 0 ? null : buffers[buffers.Length - 1];
        }
    }

    /// <summary>
    /// Feedback that travels upstream, from a frame's receivers to its producers.
    /// </summary>
    public abstract class MediaControlFrame
    {
    }

    /// <summary>
    /// Asks the encoders upstream for a key frame.
    /// </summary>
    public class KeyFrameRequestControlFrame : MediaControlFrame
    {
    }

    /// <summary>
    /// Something that raises media frames.
    /// </summary>
    public interface IMediaOutput<TFrame>
    {
        /// <summary>
        /// Raised for each frame that leaves.
        /// </summary>
        event Action1<TFrame> OnRaiseFrame;

        /// <summary>
        /// Receives feedback from downstream.
        /// </summary>
        void ProcessControlFrames(MediaControlFrame[] controlFrames);
    }

    /// <summary>
    /// A stage that takes frames from its inputs, processes them and raises the result.
    /// </summary>
    public abstract class MediaPipe<TOutput, TFrame, TBuffer, TFormat>
        where TOutput : class, IMediaOutput<TFrame>
        where TFrame : MediaFrame<TBuffer, TFormat>
        where TBuffer : MediaBuffer<TFormat>
        where TFormat : MediaFormatBase
    {
        private readonly List<TOutput> _Inputs = new List<TOutput>();
        private bool _Destroyed;

        /// <summary>
        /// Creates a pipe.
        /// </summary>
        protected MediaPipe(TFormat inputFormat, TFormat outputFormat)
        {
            InputFormat = inputFormat;
            OutputFormat = outputFormat;
        }

        /// <summary>
        /// Gets the label.
        /// </summary>
        public abstract string Label { get; }

        /// <summary>
        /// Gets the input format.
        /// </summary>
        public TFormat InputFormat { get; private set; }

        /// <summary>
        /// Gets the output format.
        /// </summary>
        public TFormat OutputFormat { get; private set; }

        /// <summary>
        /// Gets the inputs.
        /// </summary>
        public TOutput[] Inputs
        {
            get
            {
                lock (_Inputs)
                {
                    return _Inputs.ToArray();
                }
            }
        }

        /// <summary>
        /// Raised for each frame that leaves the pipe.
        /// </summary>
        public event Action1<TFrame> OnRaiseFrame;

        /// <summary>
        /// Takes the frames that the input raises.
        /// </summary>
        public void AddInput(TOutput input)
        {
            lock (_Inputs)
            {
                // Adding the same input twice subscribes twice, so each of its frames is processed
                // twice. RemoveInput undoes one of them.
                _Inputs.Add(input);
            }
            // Subscribed after the list update, so the input is already listed when its first
            // frame arrives.
            input.OnRaiseFrame += ProcessFrame;
        }

        /// <summary>
        /// Takes the frames that the inputs raise.
        /// </summary>
        public void AddInputs(TOutput[] inputs)
        {
            foreach (var input in inputs)
            {
                AddInput(input);
            }
        }

        /// <summary>
        /// Stops taking frames from the input.
        /// </summary>
        public void RemoveInput(TOutput input)
        {
            lock (_Inputs)
            {
                _Inputs.Remove(input);
            }
            input.OnRaiseFrame -= ProcessFrame;
        }

        /// <summary>
        /// Processes a frame: its newest buffer in the input format goes to DoProcessFrame.
        /// </summary>
        public virtual void ProcessFrame(TFrame frame)
        {
            // Frames still arriving from an input during or after Destroy are dropped here.
            if (!_Destroyed)
            {
                DoProcessFrame(frame, frame.GetBuffer(InputFormat));
            }
        }

        /// <summary>
        /// Processes one buffer of a frame.
        /// </summary>
        protected abstract void DoProcessFrame(TFrame frame, TBuffer inputBuffer);

        /// <summary>
        /// Raises a frame to the outputs.
        /// </summary>
        protected void RaiseFrame(TFrame frame)
        {
            // Handlers run synchronously on the thread that raised the frame.
            OnRaiseFrame?.Invoke(frame);
        }

        /// <summary>
        /// Receives feedback from downstream.
        /// </summary>
        public void ProcessControlFrames(MediaControlFrame[] controlFrames)
        {
            if (!_Destroyed)
            {
                DoProcessControlFrames(controlFrames);
            }
        }

        /// <summary>
        /// Handles feedback; by default it passes on to the inputs.
        /// </summary>
        protected virtual void DoProcessControlFrames(MediaControlFrame[] controlFrames)
        {
            // Inputs is a snapshot, so a handler may remove inputs during this loop.
            foreach (var input in Inputs)
            {
                input.ProcessControlFrames(controlFrames);
            }
        }

        /// <summary>
        /// Detaches the pipe from its inputs and releases what it holds, once.
        /// </summary>
        public void Destroy()
        {
            if (_Destroyed)
            {
                return;
            }
            // Set before detaching, so frames racing in during teardown are ignored.
            _Destroyed = true;
            // Iterates a snapshot because RemoveInput changes the list.
            foreach (var input in Inputs)
            {
                RemoveInput(input);
            }
            // Runs only after every input is detached, so no new frame reaches the released state.
            DoDestroy();
        }

        /// <summary>
        /// Releases what the pipe holds.
        /// </summary>
        protected virtual void DoDestroy()
        {
        }
    }
}
