// Stand-in for the XmlToPdf converter's source-file interface (the converter is not here): only the
// members that Nds2015SourceFile implements and the converter calls.
using System;
using System.IO;

namespace XmlToPdf
{
    public interface ISourceFile : IDisposable
    {
        Stream CreateContentStream();

        string Filename { get; }
    }
}
