using System;
using System.Runtime.InteropServices;

namespace Cutter
{
    internal class StreamReader
    {
        private System.IO.Stream _stream;

        public StreamReader(System.IO.Stream stream)
        {
            _stream = stream;
        }

        public long seek(long offset, System.IO.SeekOrigin origin)
        {
            return _stream.Seek(offset, origin);
        }

        /// <summary>
        /// The managed array holds count bytes, so reading at a nonzero offset needs offset plus
        /// count to fit in the array or Read throws. The whole array is always copied out, so the
        /// native buffer must hold at least count bytes even when fewer are read.
        /// </summary>
        public int read(IntPtr buffer, int offset, int count)
        {
            byte[] managedBuffer = new byte[count];
            int bytesRead = _stream.Read(managedBuffer, offset, count);
            Marshal.Copy(managedBuffer, 0, buffer, managedBuffer.Length);
            return bytesRead;
        }
    }
}
