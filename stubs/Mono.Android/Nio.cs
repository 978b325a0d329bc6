// Stand-in for Mono.Android (not Android itself): Java.Nio buffers as Java documents them. A ByteBuffer is big-endian
// unless ordered otherwise; AsIntBuffer/AsFloatBuffer/AsShortBuffer are views sharing its bytes in its order.
using System;

namespace Java.Nio
{
    /// <summary>A buffer of elements over bytes, with capacity, limit and position counted in elements.</summary>
    public abstract class Buffer : Java.Lang.Object
    {
        internal readonly byte[] hb;
        internal readonly int offset;
        internal readonly int size;
        internal bool bigEndian = true;
        private readonly int capacity;
        private int limit;
        private int position;

        internal Buffer(byte[] bytes, int offset, int capacity, int size, bool bigEndian)
        {
            (hb, this.offset, this.capacity, limit, this.size, this.bigEndian) = (bytes, offset, capacity, capacity, size, bigEndian);
        }

        public int Capacity() => capacity;
        public int Position() => position;
        public int Limit() => limit;
        public int Remaining() => limit - position;

        public Buffer Position(int newPosition)
        {
            if (newPosition < 0 || newPosition > limit)
            {
                // A bad position throws ArgumentException here, where Java throws
                // IllegalArgumentException; Limit does the same for a bad limit.
                throw new ArgumentException("Bad position " + newPosition);
            }
            position = newPosition;
            return this;
        }

        public Buffer Limit(int newLimit)
        {
            if (newLimit < 0 || newLimit > capacity)
            {
                throw new ArgumentException("Bad limit " + newLimit);
            }
            limit = newLimit;
            position = Math.Min(position, limit);
            return this;
        }

        public Buffer Rewind()
        {
            position = 0;
            return this;
        }

        internal int Next(int count, bool put)
        {
            if (count > Remaining())
            {
                throw put ? new BufferOverflowException() : new BufferUnderflowException();
            }
            position += count;
            return position - count;
        }

        internal long Load(int index)
        {
            long v = 0;
            for (int k = 0; k < size; k++)
            {
                v |= (long)hb[offset + index * size + k] << (8 * (bigEndian ? size - 1 - k : k));
            }
            return v;
        }

        internal void Store(int index, long v)
        {
            for (int k = 0; k < size; k++)
            {
                hb[offset + index * size + k] = (byte)(v >> (8 * (bigEndian ? size - 1 - k : k)));
            }
        }
    }

    public class BufferUnderflowException : Exception
    {
    }

    public class BufferOverflowException : Exception
    {
    }

    /// <summary>A byte order.</summary>
    public sealed class ByteOrder : Java.Lang.Object
    {
        public static readonly ByteOrder BigEndian = new ByteOrder();
        public static readonly ByteOrder LittleEndian = new ByteOrder();

        /// <summary>The device's order (Android devices are little-endian).</summary>
        public static ByteOrder NativeOrder() => LittleEndian;
    }

    /// <summary>A byte buffer.</summary>
    public class ByteBuffer : Buffer
    {
        private ByteBuffer(byte[] bytes) : base(bytes, 0, bytes.Length, 1, true)
        {
        }

        public static ByteBuffer Allocate(int capacity) => new ByteBuffer(new byte[capacity]);
        /// <summary>
        /// AllocateDirect gives the same array-backed buffer as Allocate, while Java allocates a
        /// direct buffer outside the heap.
        /// </summary>
        public static ByteBuffer AllocateDirect(int capacity) => new ByteBuffer(new byte[capacity]);
        public static ByteBuffer Wrap(byte[] array) => new ByteBuffer(array);
        public ByteBuffer Get(byte[] dst) => Get(dst, 0, dst.Length);
        public ByteBuffer Put(byte[] src) => Put(src, 0, src.Length);

        public ByteBuffer Get(byte[] dst, int dstOffset, int length)
        {
            Array.Copy(hb, offset + Next(length, false), dst, dstOffset, length);
            return this;
        }

        public ByteBuffer Put(byte[] src, int srcOffset, int length)
        {
            Array.Copy(src, srcOffset, hb, offset + Next(length, true), length);
            return this;
        }

        public ByteOrder Order() => bigEndian ? ByteOrder.BigEndian : ByteOrder.LittleEndian;

        public ByteBuffer Order(ByteOrder order)
        {
            bigEndian = order == ByteOrder.BigEndian;
            return this;
        }

        public IntBuffer AsIntBuffer() => new IntBuffer(hb, offset + Position(), Remaining() / 4, bigEndian);
        public FloatBuffer AsFloatBuffer() => new FloatBuffer(hb, offset + Position(), Remaining() / 4, bigEndian);
        public ShortBuffer AsShortBuffer() => new ShortBuffer(hb, offset + Position(), Remaining() / 2, bigEndian);
    }

    /// <summary>An int buffer.</summary>
    public class IntBuffer : Buffer
    {
        internal IntBuffer(byte[] bytes, int offset, int capacity, bool bigEndian) : base(bytes, offset, capacity, 4, bigEndian)
        {
        }

        public static IntBuffer Allocate(int capacity) => new IntBuffer(new byte[capacity * 4], 0, capacity, true);

        public int Get(int index)
        {
            if (index < 0 || index >= Limit())
            {
                // An index outside the limit throws IndexOutOfRangeException here, where Java
                // throws IndexOutOfBoundsException; Put(index, value) behaves the same way.
                throw new IndexOutOfRangeException();
            }
            return (int)Load(index);
        }

        public IntBuffer Get(int[] dst)
        {
            int start = Next(dst.Length, false);
            for (int i = 0; i < dst.Length; i++)
            {
                dst[i] = (int)Load(start + i);
            }
            return this;
        }

        public IntBuffer Put(int index, int value)
        {
            if (index < 0 || index >= Limit())
            {
                throw new IndexOutOfRangeException();
            }
            Store(index, value);
            return this;
        }
    }

    /// <summary>A float buffer.</summary>
    public class FloatBuffer : Buffer
    {
        internal FloatBuffer(byte[] bytes, int offset, int capacity, bool bigEndian) : base(bytes, offset, capacity, 4, bigEndian)
        {
        }

        public FloatBuffer Put(float[] src)
        {
            int start = Next(src.Length, true);
            for (int i = 0; i < src.Length; i++)
            {
                Store(start + i, BitConverter.SingleToInt32Bits(src[i]));
            }
            return this;
        }
    }

    /// <summary>A short buffer.</summary>
    public class ShortBuffer : Buffer
    {
        internal ShortBuffer(byte[] bytes, int offset, int capacity, bool bigEndian) : base(bytes, offset, capacity, 2, bigEndian)
        {
        }

        public ShortBuffer Put(short[] src)
        {
            int start = Next(src.Length, true);
            for (int i = 0; i < src.Length; i++)
            {
                Store(start + i, src[i]);
            }
            return this;
        }
    }
}
