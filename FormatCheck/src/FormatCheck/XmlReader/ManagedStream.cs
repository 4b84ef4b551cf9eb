/*
 * Wraps a native stream, reached through a raw pointer, as a .NET Stream that reports itself
 * readable, seekable and not writable.
 */
using System.IO;


namespace FormatCheck.XmlReader
{
  using std;
  using System.Runtime.InteropServices;

  public class ManagedStream : Stream
  {
    private unsafe NativeStream* _stlStream;

    public override bool CanRead
    {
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
        // Fixed false, so callers treat this Stream as read-only.
        return false;
      }
    }
  }
}
