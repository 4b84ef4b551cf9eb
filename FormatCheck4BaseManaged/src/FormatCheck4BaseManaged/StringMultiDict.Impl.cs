/*
 * Gives a managed string-to-strings multimap over a native dictionary, in the same shape as the
 * message wrapper. Each wrapper keeps its own handle, forwards lookups and inserts to Module1's
 * generic multimap helpers, and walks entries by index through a lazy enumerator. MultimapFind
 * reports a missing key as null, which TryGetValue turns into false.
 */
using System;
using System.Collections.Generic;

using FormatCheck4PX_Interfaces;

namespace FormatCheck4BaseManaged
{
    public partial class StringMultiDict
    {
        /// <summary>
        /// A new empty native dictionary.
        /// </summary>
        public unsafe StringMultiDict() : this(Module1.NewDictionary())
        {
        }

        /// <summary>
        /// Wraps the native dictionary in a handle of this wrapper's own.
        /// </summary>
        public unsafe StringMultiDict(FormatCheck.Dictionary* nativeContainer)
        {
            _nativeContainer = (std.NativeStringMultiDict*)Module1.MakeNativeHandle(nativeContainer);
        }

        public virtual unsafe bool TryGetValue(String Key, ref ICollection<String> Values)
        {
            // A null result means the key is absent; otherwise every value stored under the key
            // comes back.
            List<String> values = Module1.MultimapFind<String, String>(getNativeContainerRawPtr(), Key);
            if (values == null)
            {
                return false;
            }
            Values = values;
            return true;
        }

        public virtual unsafe void Add(String Key, String Value)
        {
            // Several values may share a key, and nothing is replaced.
            Module1.MultimapInsert(getNativeContainerRawPtr(), Key, Value);
        }

        public virtual unsafe IEnumerator<KeyValuePair<String, ICollection<String>>> GetEnumerator()
        {
            return new StringMultiDictEnumerator(getNativeContainerRawPtr());
        }
    }

    public partial class StringMultiDictEnumerator
    {
        /// <summary>
        /// Index of the next native entry.
        /// </summary>
        private int _position;

        public unsafe StringMultiDictEnumerator(FormatCheck.Dictionary* nativeContainer)
        {
            _nativeContainer = (std.NativeStringMultiDict*)Module1.MakeNativeHandle(nativeContainer);
        }

        public virtual unsafe bool MoveNext()
        {
            String key;
            List<String> values;
            // Answers false once _position is past the last entry; _position is then left as is,
            // so further calls keep giving false.
            if (!Module1.MultimapEntry(getNativeContainerRawPtr(), _position, out key, out values))
            {
                return false;
            }
            _position++;
            // The list from MultimapEntry is handed out as the ICollection itself, with no copy
            // made here.
            _currentElem = new KeyValuePair<String, ICollection<String>>(key, values);
            return true;
        }
    }
}
