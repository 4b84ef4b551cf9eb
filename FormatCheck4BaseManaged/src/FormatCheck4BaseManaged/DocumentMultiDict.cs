/*
 * Exposes a native document batch as a managed multi-dictionary from string keys to documents,
 * together with an enumerator over the same kind of handle. Both wrappers keep a pointer to an
 * 8-byte handle: the first 32-bit word is read as the DocumentBatch pointer, and on destroy a
 * nonzero second word goes to ReleaseSharedControlBlock before the handle is deleted and the field
 * nulled. ManagedDocumentBatch adds a string-to-string main dictionary taken from the native batch
 * through GetDocumentBatchDictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using FormatCheck4PX_Interfaces;

namespace FormatCheck4BaseManaged
{
    public partial class DocumentBatchEnumerator : IEnumerator<KeyValuePair<string, ICollection<IManagedDocument>>>
    {
        protected KeyValuePair<string, ICollection<IManagedDocument>> _currentElem;
        /// <summary>
        /// Handle for the batch being enumerated; destroy frees it and sets it to null.
        /// </summary>
        protected unsafe std.NativeDocumentMultiDict* _nativeDocBatch;

        public unsafe virtual FormatCheck.DocumentBatch* getNativeContainerRawPtr()
        {
            return *(FormatCheck.DocumentBatch**)_nativeDocBatch;
        }

        public virtual KeyValuePair<string, ICollection<IManagedDocument>> Current
        {
            get
            {
                return _currentElem;
            }
        }

        /// <summary>
        /// Clears only the cached pair, to an empty key and a null collection.
        /// </summary>
        public virtual void Reset()
        {
            KeyValuePair<string, ICollection<IManagedDocument>> emptyElem = new KeyValuePair<string, ICollection<IManagedDocument>>("", null);
            _currentElem = emptyElem;
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        protected unsafe void destroy()
        {
            std.NativeDocumentMultiDict* container = _nativeDocBatch;
            if (container != null)
            {
                uint controlBlock = ((uint*)container)[1];
                if (controlBlock != 0U)
                {
                    Module1.ReleaseSharedControlBlock(controlBlock);
                }
                Module1.delete(container);
                _nativeDocBatch = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.destroy();
            }
            else
            {
                this.destroy();
            }
        }

        ~DocumentBatchEnumerator()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class DocumentMultiDict : IMultiDictionaryT<string, IManagedDocument>, IDisposable
    {
        protected unsafe std.NativeDocumentMultiDict* _nativeContainer;

        /// <summary>
        /// Copies the caller's handle into a newly allocated, zeroed 8-byte block with
        /// CopyNativeHandle, so this wrapper deletes only its own block; a failed allocation leaves
        /// the field null.
        /// </summary>
        public unsafe DocumentMultiDict(std.NativeDocumentMultiDict* nativeContainer)
        {
            std.NativeDocumentMultiDict* allocated = (std.NativeDocumentMultiDict*)Module1.@new(8u);
            std.NativeDocumentMultiDict* handle;
            if (allocated != null)
            {
                ((uint*)allocated)[0] = 0;
                ((uint*)allocated)[1] = 0;
                Module1.CopyNativeHandle((std.NativeHandle*)allocated, (std.NativeHandle*)nativeContainer);
                handle = allocated;
            }
            else
            {
                handle = null;
            }
            _nativeContainer = handle;
        }

        /// <summary>
        /// A missing key or an empty collection returns a new default ManagedDocument instead of
        /// null; otherwise the first document the collection enumerates.
        /// </summary>
        public virtual IManagedDocument FirstOrDefault(string Key)
        {
            ICollection<IManagedDocument> values = null;
            if (!TryGetValue(Key, ref values))
            {
                return new ManagedDocument();
            }
            IEnumerator<IManagedDocument> enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                return new ManagedDocument();
            }
            return enumerator.Current;
        }

        /// <summary>
        /// Throws a plain Exception when the key is missing or maps to an empty collection.
        /// </summary>
        public virtual IManagedDocument FindOrThrow(string Key)
        {
            ICollection<IManagedDocument> values = null;
            bool found = TryGetValue(Key, ref values);
            if (!found)
            {
                throw new Exception("значение не найдено в контейнере");
            }
            IEnumerator<IManagedDocument> enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                throw new Exception("значение не найдено в контейнере");
            }
            return enumerator.Current;
        }

        public virtual bool IsReadOnly
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return false;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The first handle word read as the DocumentBatch pointer; it needs a live handle, so use
        /// it only before Dispose.
        /// </summary>
        public unsafe virtual FormatCheck.DocumentBatch* getNativeContainerRawPtr()
        {
            return *(FormatCheck.DocumentBatch**)_nativeContainer;
        }

        public unsafe virtual FormatCheck.DocumentBatch* getNativeContainer()
        {
            return *(FormatCheck.DocumentBatch**)_nativeContainer;
        }

        /// <summary>
        /// Nulling the field after delete makes repeated calls from Dispose and the finalizer
        /// no-ops.
        /// </summary>
        protected unsafe void destroy()
        {
            std.NativeDocumentMultiDict* container = _nativeContainer;
            if (container != null)
            {
                uint controlBlock = ((uint*)container)[1];
                if (controlBlock != 0U)
                {
                    Module1.ReleaseSharedControlBlock(controlBlock);
                }
                Module1.delete(container);
                _nativeContainer = null;
            }
        }

        /// <summary>
        /// Both branches free the native handle, so the finalizer also covers an object that was
        /// never disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.destroy();
            }
            else
            {
                this.destroy();
            }
        }

        ~DocumentMultiDict()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class ManagedDocumentBatch : DocumentMultiDict, IManagedDocumentBatch
    {
        /// <summary>
        /// String-to-string dictionary obtained from the native batch; GetMainDictionary hands out
        /// this same instance.
        /// </summary>
        private StringStringMultiDictImplementation _mainDictionary;

        public unsafe ManagedDocumentBatch(FormatCheck.DocumentBatch* documentBatch) : base(documentBatch)
        {
            // Built from the same documentBatch pointer that was handed to the base constructor.
            _mainDictionary = new StringStringMultiDictImplementation(Module1.GetDocumentBatchDictionary(documentBatch));
        }

        /// <summary>
        /// The copy shares the source batch's dictionary object rather than building a new one; the
        /// as cast yields null if GetMainDictionary returns some other implementation.
        /// </summary>
        public ManagedDocumentBatch(ManagedDocumentBatch documentBatch) : base(documentBatch)
        {
            _mainDictionary = documentBatch.GetMainDictionary() as StringStringMultiDictImplementation;
        }

        /// <summary>
        /// Relies on the base parameterless constructor having set up the handle, since the raw
        /// batch pointer is read from it before the dictionary is built.
        /// </summary>
        public unsafe ManagedDocumentBatch()
        {
            FormatCheck.DocumentBatch* documentBatch = getNativeContainerRawPtr();
            _mainDictionary = new StringStringMultiDictImplementation(Module1.GetDocumentBatchDictionary(documentBatch));
        }

        public virtual IStringStringMultiDictionary GetMainDictionary()
        {
            return _mainDictionary;
        }
    }
}
