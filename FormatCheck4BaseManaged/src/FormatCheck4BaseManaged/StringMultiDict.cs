/*
 * Wraps a native string-to-string dictionary as a managed multi-dictionary and provides an
 * enumerator over the same kind of handle. Each wrapper owns a pointer to an 8-byte handle whose
 * first 32-bit word is read as the Dictionary pointer and whose second word, when nonzero, goes to
 * ReleaseSharedControlBlock in destroy before the handle is deleted.
 * StringStringMultiDictImplementation only forwards its constructors to StringMultiDict and adds
 * the IStringStringMultiDictionary interface.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using FormatCheck4PX_Interfaces;
using FormatCheck;


namespace FormatCheck4BaseManaged
{
    public partial class StringMultiDict : IMultiDictionaryT<String, String>, IDisposable
    {
        /// <summary>
        /// Null after destroy; getNativeContainerRawPtr needs it non-null.
        /// </summary>
        protected unsafe std.NativeStringMultiDict* _nativeContainer;

        /// <summary>
        /// Frees the handle once: the null check plus the reset after delete make later calls from
        /// Dispose or the finalizer do nothing.
        /// </summary>
        protected unsafe void destroy()
        {
            std.NativeStringMultiDict* container;

            container = _nativeContainer;
            if (container != null)
            {
                uint controlBlock;
                controlBlock = ((uint*)container)[1];

                if (controlBlock != 0U)
                {
                    Module1.ReleaseSharedControlBlock(controlBlock);
                }
                Module1.delete(container);
                _nativeContainer = null;
            }
        }

        /// <summary>
        /// Managed and finalizer paths do the same work, since the only resource held is native
        /// memory.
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

        ~StringMultiDict()
        {
            Dispose(false);
        }

        /// <summary>
        /// After an explicit dispose the finalizer is suppressed; the field is already null anyway.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns an empty string for a missing key and for a key with no values, so the two cases
        /// look the same; otherwise the first value in the collection's enumeration order.
        /// </summary>
        public virtual String FirstOrDefault(String Key)
        {
            ICollection<String> values = null;

            if (!TryGetValue(Key, ref values))
            {
                return "";
            }
            IEnumerator<String> enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                return "";
            }
            return enumerator.Current;
        }

        /// <summary>
        /// Strict variant of FirstOrDefault: both of its empty-result cases throw a plain
        /// Exception.
        /// </summary>
        public virtual String FindOrThrow(String Key)
        {
            ICollection<String> values = null;
            bool found = TryGetValue(Key, ref values);
            if (!found)
            {
                throw new Exception("значение не найдено в контейнере");
            }
            IEnumerator<String> enumerator = values.GetEnumerator();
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
        /// The first handle word read as a Dictionary pointer; getNativeContainer returns the same
        /// value.
        /// </summary>
        public unsafe virtual FormatCheck.Dictionary* getNativeContainerRawPtr()
        {
            return *(FormatCheck.Dictionary**)_nativeContainer;
        }

        public unsafe virtual FormatCheck.Dictionary* getNativeContainer()
        {
            return *(FormatCheck.Dictionary**)_nativeContainer;
        }
    }

    public class StringStringMultiDictImplementation : StringMultiDict, IStringStringMultiDictionary
    {
        public StringStringMultiDictImplementation()
        {
        }

        /// <summary>
        /// Forwards the native Dictionary pointer to the StringMultiDict constructor that takes it.
        /// </summary>
        public unsafe StringStringMultiDictImplementation(FormatCheck.Dictionary* nativeContainer) : base(nativeContainer)
        {
        }
    }

    public partial class StringMultiDictEnumerator : IEnumerator<KeyValuePair<String, ICollection<String>>>
    {
        /// <summary>
        /// Pair returned by Current; Reset sets it to an empty key with a null collection.
        /// </summary>
        protected KeyValuePair<String, ICollection<String>> _currentElem;
        protected unsafe std.NativeStringMultiDict* _nativeContainer;

        public unsafe virtual FormatCheck.Dictionary* getNativeContainerRawPtr()
        {
            return *(FormatCheck.Dictionary**)_nativeContainer;
        }

        public virtual KeyValuePair<String, ICollection<String>> Current
        {
            get
            {
                return _currentElem;
            }
        }

        /// <summary>
        /// Touches only the cached pair, not the native handle.
        /// </summary>
        public virtual void Reset()
        {
            KeyValuePair<String, ICollection<String>> emptyElem = new KeyValuePair<String, ICollection<String>>("", null);
            _currentElem = emptyElem;
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        /// <summary>
        /// Same single release as StringMultiDict.destroy, applied to the enumerator's own handle.
        /// </summary>
        protected unsafe void destroy()
        {
            std.NativeStringMultiDict* container = _nativeContainer;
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

        ~StringMultiDictEnumerator()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
