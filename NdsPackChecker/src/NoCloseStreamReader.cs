/*
 * A StreamReader whose disposal passes false to the base, so the wrapped stream stays open
 * afterwards.
 */
using System.IO;
using System.Text;

namespace NdsPackChecker
{
	public class NoCloseStreamReader : StreamReader
	{
		public NoCloseStreamReader(Stream stream, Encoding encoding) : base(stream, encoding)
		{
		}

		public NoCloseStreamReader(Stream stream) : base(stream)
		{
		}

		protected override void Dispose(bool disposeManaged)
		{
			base.Dispose(false);
		}
	}
}
