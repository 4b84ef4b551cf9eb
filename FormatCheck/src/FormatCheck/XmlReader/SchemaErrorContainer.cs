/*
 * Keeps two native pointers, a schema error list and a flag for the current XPath, for use from
 * managed code.
 */
using System.Xml.Schema;

namespace FormatCheck.XmlReader
{
    internal unsafe class SchemaErrorContainer
    {
        private bool* _currentXPathHasError;
        private std.NativeSchemaErrorList* _schemaErrorInfos;


        /// <summary>
        /// Stores both pointers as given, with no null check and without freeing them.
        /// </summary>
        public SchemaErrorContainer (std.NativeSchemaErrorList* schemaErrorInfos, bool* currentXPathHasError)
        {
            this._currentXPathHasError = currentXPathHasError;
            this._schemaErrorInfos = schemaErrorInfos;
        }
    }



}
