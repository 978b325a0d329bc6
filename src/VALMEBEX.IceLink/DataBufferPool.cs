using System.Collections.Concurrent;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Reuses freed buffers of the same size.
    /// </summary>
    public class DataBufferPool
    {
        /// <summary>
        /// Free arrays, one bag per exact length.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentBag<byte[]>> _Free = new ConcurrentDictionary<int, ConcurrentBag<byte[]>>();

        /// <summary>
        /// Gets the shared pool.
        /// </summary>
        public static DataBufferPool Instance { get; } = new DataBufferPool();

        /// <summary>
        /// Takes a buffer of the given length; it returns to the pool when freed.
        /// </summary>
        public DataBuffer Take(int length)
        {
            byte[] data;
            // The bag for a length is made on first use. An empty bag gives a new zeroed array; a
            // reused array keeps its old contents.
            if (!_Free.GetOrAdd(length, (l) => new ConcurrentBag<byte[]>()).TryTake(out data))
            {
                data = new byte[length];
            }
            return DataBuffer.Pooled(data, length, this);
        }

        internal void Return(byte[] data)
        {
            // Keyed by array length. This matches Take, because a pooled array is made at the
            // length asked for.
            _Free.GetOrAdd(data.Length, (l) => new ConcurrentBag<byte[]>()).Add(data);
        }
    }
}
