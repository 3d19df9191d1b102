using System;
using System.Runtime.InteropServices;

namespace Fenlaza.ISegLib
{
    /// <summary>
    /// Wraps native buffer with automatic disposal
    /// </summary>
    internal class BufferWrapper : IDisposable
    {
        /// <summary>
        /// Returns true iff the buffer is disposed
        /// </summary>
        private bool Disposed;

        /// <summary>
        /// Size of the buffer
        /// </summary>
        private int NativeSize;
        /// <summary>
        /// Reference to native buffer
        /// </summary>
        private IntPtr NativeBuffer = IntPtr.Zero;

        /// <summary>
        /// Initializes a new buffer
        /// </summary>
        public BufferWrapper(int size)
        {
            // The size is recorded before allocating, so Size reports the requested length even
            // though AllocHGlobal may hand back a larger block; reads via Data copy exactly this
            // many bytes.
            NativeSize = size;
            NativeBuffer = Marshal.AllocHGlobal(size);
        }

        /// <summary>
        /// Initializes a new buffer using byte array
        /// </summary>
        public BufferWrapper(byte[] data)
        {
            // A null array leaves the buffer unallocated with size 0, so Buffer returns
            // IntPtr.Zero and Data returns null until disposal.
            if (data != null)
            {
                NativeSize = data.Length;
                NativeBuffer = Marshal.AllocHGlobal(data.Length);
                try
                {
                    // Going through the Data setter reuses its length check and copy; if the copy
                    // throws, the catch frees the block so a half-built wrapper leaks nothing.
                    Data = data;
                }
                catch
                {
                    Marshal.FreeHGlobal(NativeBuffer);
                    NativeBuffer = IntPtr.Zero;
                    throw;
                }
            }
        }

        /// <summary>
        /// Destructs the buffer
        /// </summary>
        ~BufferWrapper()
        {
            // The finalizer frees only unmanaged memory, which is why it may run without touching
            // other managed objects.
            DoDispose();
        }

        /// <summary>
        /// Disposes the buffer
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns pointer to native buffer
        /// </summary>
        public IntPtr Buffer
        {
            get
            {
                // After disposal the pointer is gone, so handing it to native code would point at
                // freed memory; any access raises OTHER instead.
                if (Disposed)
                {
                    throw new ISegLibException((int)ISegLibError.OTHER);
                }
                return NativeBuffer;
            }
        }

        /// <summary>
        /// Returns the size of the buffer
        /// </summary>
        public int Size
        {
            get { return NativeSize; }
        }

        /// <summary>
        /// Gets or sets data stored in the buffer
        /// </summary>
        public byte[] Data
        {
            get
            {
                if (Disposed)
                {
                    throw new ISegLibException((int)ISegLibError.OTHER);
                }
                if (NativeBuffer == IntPtr.Zero)
                {
                    return null;
                }

                // Each read allocates and fills a fresh managed copy of the whole buffer, so
                // changes to the returned array never reach native memory.
                byte[] data = new byte[NativeSize];
                Marshal.Copy(NativeBuffer, data, 0, NativeSize);
                return data;
            }
            set
            {
                if (Disposed)
                {
                    throw new ISegLibException((int)ISegLibError.OTHER);
                }
                if (value != null)
                {
                    // A shorter array is allowed and overwrites only the leading bytes, leaving
                    // the rest of the buffer as it was.
                    if (value.Length > NativeSize)
                    {
                        throw new ISegLibException((int)ISegLibError.OTHER);
                    }

                    Marshal.Copy(value, 0, NativeBuffer, value.Length);
                }
            }
        }

        /// <summary>
        /// Disposes the buffer
        /// </summary>
        private void DoDispose()
        {
            // Guarding on Disposed makes Dispose and the finalizer idempotent, so the block is
            // freed at most once.
            if (!Disposed)
            {
                if (NativeBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(NativeBuffer);
                    NativeBuffer = IntPtr.Zero;
                    NativeSize = 0;
                }
                Disposed = true;
            }
        }
    }
}
