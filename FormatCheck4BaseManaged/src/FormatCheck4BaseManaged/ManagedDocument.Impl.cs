using std;

namespace FormatCheck4BaseManaged {
    public partial class ManagedDocument {
        /// <summary>
        /// Makes the document's native twin, which keeps the document's native dictionary and this
        /// document, and the managed dictionary over that native one.
        /// </summary>
        unsafe void init() {
            _nativeDocument = (NativeDocument*)Module1.@new((uint)sizeof(NativeDocument));
            _nativeDocument->nativeObject = Module1.NewDocumentObject(this);
            _dictionary = new StringStringMultiDictImplementation(Module1.GetObjectDictionary(_nativeDocument->nativeObject));
        }

        internal unsafe NativeDocument* GetNativeDocument() => _nativeDocument;
    }
}
