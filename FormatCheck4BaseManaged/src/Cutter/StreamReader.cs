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
        /// Reads count bytes into a managed array and copies the whole array to the native buffer
        /// at offset, so the native buffer must hold count bytes from offset even when fewer are
        /// read.
        /// </summary>
        public int read(IntPtr buffer, int offset, int count)
        {
            byte[] managedBuffer = new byte[count];
            int bytesRead = _stream.Read(managedBuffer, 0, count);
            Marshal.Copy(managedBuffer, 0, buffer + offset, managedBuffer.Length);
            return bytesRead;
        }
    }
}
