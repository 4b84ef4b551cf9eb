// Stand-in for the DocCircInfoLoader assembly (not here): it loads the document circulation info file
// as XML and keeps it; it does not interpret it.
using System.Xml.Linq;

namespace DocCircInfoLoader
{
    public static class DocCircInfoLoaderClass
    {
        /// <summary>
        /// The document circulation info last loaded.
        /// </summary>
        public static XDocument DocCircInfo { get; private set; }

        /// <summary>
        /// A missing or malformed file throws, and the exception names it.
        /// </summary>
        public static void InitAndLoadDocCircInfo(string fileName)
        {
            DocCircInfo = XDocument.Load(fileName);
        }
    }
}
