using System;
using System.Collections.Generic;
using System.Linq;

using FormatCheck4PX_Interfaces;

namespace FormatCheck4BaseManaged
{
    public partial class DocumentBatchEnumerator
    {
        /// <summary>
        /// Index of the next native entry.
        /// </summary>
        private int _position;

        public unsafe DocumentBatchEnumerator(FormatCheck.DocumentBatch* nativeContainer)
        {
            _nativeDocBatch = (std.NativeDocumentMultiDict*)Module1.MakeNativeHandle(nativeContainer);
        }

        public virtual unsafe bool MoveNext()
        {
            string key;
            List<IntPtr> objects;
            if (!Module1.MultimapEntry(getNativeContainerRawPtr(), _position, out key, out objects))
            {
                return false;
            }
            _position++;
            _currentElem = new KeyValuePair<string, ICollection<IManagedDocument>>(key, DocumentMultiDict.ToDocuments(objects));
            return true;
        }
    }

    public partial class DocumentMultiDict
    {
        /// <summary>
        /// A new empty native batch.
        /// </summary>
        public unsafe DocumentMultiDict() : this(Module1.NewDocumentBatch())
        {
        }

        /// <summary>
        /// Wraps the native batch in a handle of this wrapper's own.
        /// </summary>
        public unsafe DocumentMultiDict(FormatCheck.DocumentBatch* nativeContainer)
        {
            _nativeContainer = (std.NativeDocumentMultiDict*)Module1.MakeNativeHandle(nativeContainer);
        }

        /// <summary>
        /// Shares the other wrapper's native batch through a copy of its handle.
        /// </summary>
        public unsafe DocumentMultiDict(DocumentMultiDict other) : this(other._nativeContainer)
        {
        }

        /// <summary>
        /// The managed documents that the native twins (_object*) keep.
        /// </summary>
        internal static unsafe List<IManagedDocument> ToDocuments(List<IntPtr> objects)
        {
            return objects.Select(o => (IManagedDocument)Module1.GetManagedObject((std._object*)o)).ToList();
        }

        public virtual unsafe bool TryGetValue(string Key, ref ICollection<IManagedDocument> Values)
        {
            List<IntPtr> objects = Module1.MultimapFind<string, IntPtr>(getNativeContainerRawPtr(), Key);
            if (objects == null)
            {
                return false;
            }
            Values = ToDocuments(objects);
            return true;
        }

        /// <summary>
        /// Puts the document's native twin into the native batch.
        /// </summary>
        public virtual unsafe void Add(string Key, IManagedDocument Value)
        {
            Module1.MultimapInsert(getNativeContainerRawPtr(), Key, (IntPtr)((ManagedDocument)Value).GetNativeDocument()->nativeObject);
        }

        public virtual unsafe IEnumerator<KeyValuePair<string, ICollection<IManagedDocument>>> GetEnumerator()
        {
            return new DocumentBatchEnumerator(getNativeContainerRawPtr());
        }
    }
}
