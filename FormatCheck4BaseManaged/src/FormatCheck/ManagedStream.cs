/*
 * Presents a native stream, held through _stlStream, as a readable, seekable, non-writable
 * System.IO.Stream. Position has no state of its own: reading it seeks zero bytes from the current
 * spot, and setting it seeks to an absolute offset from the beginning.
 */
using System.Runtime.InteropServices;
using FormatCheck;

namespace FormatCheck
{
    #region Обертка над потоком
    internal partial class ManagedStream : System.IO.Stream
    {
        private unsafe std.NativeStream* _stlStream;

        public override bool CanRead
        {
            // U1 marshals the returned bool as a single byte.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }

        public override bool CanSeek
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return true;
            }
        }

        public override bool CanWrite
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return false;
            }
        }

        public override long Position
        {
            get { return Seek(0, System.IO.SeekOrigin.Current); }
            set { Seek(value, System.IO.SeekOrigin.Begin); }
        }
    }
    #endregion
}
