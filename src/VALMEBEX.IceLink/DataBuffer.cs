using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A reference-counted view on a byte array. Subsets share the array and the count of their parent.
    /// </summary>
    public class DataBuffer
    {
        /// <summary>
        /// The buffer that holds the shared reference count, the pool and the lock. A root points
        /// at itself.
        /// </summary>
        private readonly DataBuffer _Root;
        private DataBufferPool _Pool;
        /// <summary>
        /// Starts at 1 for the creator. Keep and Free only ever change the root's count, never a
        /// subset's.
        /// </summary>
        private int _References = 1;

        /// <summary>
        /// Gets the underlying array.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Gets the offset of this buffer in <see cref="Data"/>.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Gets the length of this buffer.
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// Gets or sets whether 16-bit values are little-endian.
        /// </summary>
        public bool LittleEndian { get; set; }

        private DataBuffer(byte[] data, int index, int length, bool littleEndian, DataBuffer root)
        {
            Data = data;
            Index = index;
            Length = length;
            LittleEndian = littleEndian;
            // A null root makes this buffer its own root. Subsets pass their parent's root, so all
            // views of one array share one count and one lock.
            _Root = root ?? this;
        }

        /// <summary>
        /// Wraps a whole array.
        /// </summary>
        public static DataBuffer Wrap(byte[] data)
        {
            return Wrap(data, false);
        }

        /// <summary>
        /// Wraps a whole array with the given endianness.
        /// </summary>
        public static DataBuffer Wrap(byte[] data, bool littleEndian)
        {
            return new DataBuffer(data, 0, data.Length, littleEndian, null);
        }

        /// <summary>
        /// Wraps part of an array.
        /// </summary>
        public static DataBuffer Wrap(byte[] data, int index, int length)
        {
            return new DataBuffer(data, index, length, false, null);
        }

        /// <summary>
        /// Allocates a zeroed buffer.
        /// </summary>
        public static DataBuffer Allocate(int length)
        {
            return Wrap(new byte[length]);
        }

        internal static DataBuffer Pooled(byte[] data, int length, DataBufferPool pool)
        {
            // Only buffers made here carry a pool. On wrapped or allocated buffers, Free only
            // lowers the count.
            return new DataBuffer(data, 0, length, false, null) { _Pool = pool };
        }

        /// <summary>
        /// Adds a reference.
        /// </summary>
        public DataBuffer Keep()
        {
            // Locks the root, so Keep and Free on any view of the same array run one at a time.
            lock (_Root)
            {
                _Root._References++;
            }
            return this;
        }

        /// <summary>
        /// Drops a reference; a pooled buffer goes back to its pool when none is left.
        /// </summary>
        public DataBuffer Free()
        {
            DataBufferPool pool = null;
            lock (_Root)
            {
                // Only the call that brings the count to exactly zero reads the pool. Later Free
                // calls take the count below zero and return nothing.
                if (--_Root._References == 0)
                {
                    pool = _Root._Pool;
                }
            }
            if (pool != null)
            {
                // Runs outside the lock. The whole root array goes back, not just this view's
                // bytes.
                pool.Return(_Root.Data);
            }
            return this;
        }

        /// <summary>
        /// A view on part of this buffer, from offset (relative to this buffer) for length bytes.
        /// </summary>
        public DataBuffer Subset(int offset, int length)
        {
            // Bounds are checked against this view, not the array: on a 10-byte view, Subset(8, 2)
            // passes and Subset(8, 3) throws.
            if (offset < 0 || length < 0 || offset + length > Length)
            {
                throw new ArgumentOutOfRangeException("offset", "Subset is outside the buffer.");
            }
            // Keeps this buffer's endianness and root but adds no reference. Call Keep to hold the
            // subset past the parent's last Free.
            return new DataBuffer(Data, Index + offset, length, LittleEndian, _Root);
        }

        /// <summary>
        /// Copies a buffer into this one at offset.
        /// </summary>
        public void Write(DataBuffer buffer, int offset)
        {
            Buffer.BlockCopy(buffer.Data, buffer.Index, Data, Index + offset, buffer.Length);
        }

        /// <summary>
        /// Reads a 16-bit unsigned value at offset.
        /// </summary>
        public int Read16(int offset)
        {
            var a = Data[Index + offset];
            var b = Data[Index + offset + 1];
            // Bytes 0x12 0x34 read as 0x1234 big-endian and as 0x3412 little-endian.
            return LittleEndian ? (b << 8) | a : (a << 8) | b;
        }

        /// <summary>
        /// Writes a 16-bit value at offset.
        /// </summary>
        public void Write16(int value, int offset)
        {
            // Only the low 16 bits of value are written; higher bits are dropped.
            Data[Index + offset + (LittleEndian ? 1 : 0)] = (byte)(value >> 8);
            Data[Index + offset + (LittleEndian ? 0 : 1)] = (byte)value;
        }

        /// <summary>
        /// Copies this buffer's bytes into a new array.
        /// </summary>
        public byte[] ToArray()
        {
            var array = new byte[Length];
            Buffer.BlockCopy(Data, Index, array, 0, Length);
            return array;
        }
    }
}
