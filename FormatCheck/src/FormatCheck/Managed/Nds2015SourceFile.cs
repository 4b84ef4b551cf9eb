/*
 * Wraps a native wide-string filename and a native stream as an ISourceFile: the name is converted
 * to a managed string once, and the stream is exposed through one ManagedStream wrapper.
 */
using System;
using System.IO;
using XmlToPdf;

namespace FormatCheck.Managed
{
  public class Nds2015SourceFile : ISourceFile
  {
    string      _filename;
    ManagedStream _mngdStream;

    public unsafe Nds2015SourceFile(std.NativeWideString* filename, std.NativeStream* stlStream)
    {
      _filename = new string(Module1.GetWideStringChars(filename));
      _mngdStream = new ManagedStream(stlStream);
    }

    private void ReleaseManaged()
    {
    }

    public virtual Stream CreateContentStream()
    {
      // Each call returns the same wrapper built in the constructor, not a new stream.
      return _mngdStream;
    }

    public virtual string Filename
    {
      get { return _filename; }
    }

    private void ReleaseUnmanaged()
    {
    }

    #region IDisposable Members

    protected virtual void Dispose(bool disposing)
    {
      // Dispose() always passes true, so this class only reaches the else branch when a caller
      // passes false.
      if (disposing)
      {
        ReleaseManaged();
      }
      else
      {
        ReleaseUnmanaged();
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion
  }
}
