/*
 * Copies one I420 frame into three pooled buffers with the stride padding removed, so rows are
 * packed back to back as texture upload expects. It exposes them as ByteBuffers positioned at each
 * buffer's start. The owner must call Free once the frame has been uploaded, to hand the buffers
 * back to the pool.
 */
using System;
using System.Linq;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Java.Nio;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// Holds OpenGL state.
    /// </summary>
    public class OpenGLState
    {
        private DataBuffer y;
        private DataBuffer u;
        private DataBuffer v;
        private int yLength;
        private int uLength;
        private int vLength;

        public ByteBuffer yBuffer
        {
            get;
            set;
        }

        public ByteBuffer uBuffer
        {
            get;
            set;
        }

        public ByteBuffer vBuffer
        {
            get;
            set;
        }

        private int _yStride;
        public int YStride => _yStride;

        private int _uStride;
        public int UStride => _uStride;
        
        private int _vStride;
        public int VStride => _vStride;

        private int _width;
        public int Width => _width;

        private int _height;
        public int Height => _height;
        
        public OpenGLState(VideoBuffer buffer)
        {
            _width = buffer.Width;
            _height = buffer.Height;
            // Each plane takes its stride times the full frame height, which is at least its
            // packed size; the chroma planes only need half the rows.
            yLength = buffer.Strides[0] * _height;
            uLength = buffer.Strides[1] * _height;
            vLength = buffer.Strides[2] * _height;

            y = DataBufferPool.Instance.Take(yLength);
            u = DataBufferPool.Instance.Take(uLength);
            v = DataBufferPool.Instance.Take(vLength);

            try
            {
                var yStride = _yStride = buffer.Strides[0];
                var uStride = _uStride = buffer.Strides[1];
                var vStride = _vStride = buffer.Strides[2];

                //do not assume y, u and v are properly packed.
                var yBuf = buffer.DataBuffers[0];
                var uBuf = buffer.DataBuffers[1];
                var vBuf = buffer.DataBuffers[2];

                int j = 0;
                for (int i = 0; i < _height; i++)
                {
                    // Y rows land exactly width bytes apart whatever the source stride, so row 2
                    // of a 640-wide frame starts at 1280.
                    System.Array.Copy(yBuf.Data, yBuf.Index + (i * yStride), y.Data, (_width * i) + y.Index, _width);
                    // Chroma planes have half the rows and half the width. For 640×480 only rows 0
                    // to 239 copy 320 bytes each, so j ends at 76800.
                    if (i < _height / 2)
                    {
                        System.Array.Copy(uBuf.Data, uBuf.Index + (i * uStride), u.Data, j + u.Index, _width / 2);
                        System.Array.Copy(vBuf.Data, vBuf.Index + (i * vStride), v.Data, j + v.Index, _width / 2);
                        j += _width / 2;
                    }
                }

                // Each ByteBuffer wraps the pool's whole array, so its position is set to the
                // buffer's Index to make reads start at the frame data.
                yBuffer = ByteBuffer.Wrap(y.Data);
                uBuffer = ByteBuffer.Wrap(u.Data);
                vBuffer = ByteBuffer.Wrap(v.Data);
                yBuffer.Position(y.Index);
                uBuffer.Position(u.Index);
                vBuffer.Position(v.Index);
            }
            catch(System.Exception ex)
            {
                Log.Error("Unable to load OpenGL buffers.", ex);
                throw;
            }
        }

        public void Free()
        {
            // Returns the pooled buffers; the ByteBuffers above still point at the same arrays and
            // must not be read afterwards.
            y.Free();
            u.Free();
            v.Free();
        }
    }
}
