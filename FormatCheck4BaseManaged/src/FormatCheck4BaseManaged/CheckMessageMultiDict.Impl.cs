/*
 * Managed views over native multimaps: CheckMessageMultiDict maps string field names to string
 * values of one message, and CheckMessagesMultiDict maps result levels to messages. Each wrapper
 * keeps its own handle to the native container. It forwards lookups, inserts and walks to the
 * generic Module1.Multimap* helpers through getNativeContainerRawPtr. MultimapFind gives null for
 * a missing key, which TryGetValue turns into false. Walks go by entry index, and MultimapEntry
 * answers false once the index is past the last entry. Messages cross the boundary as IntPtr
 * values and are wrapped in CheckMessagePX on the way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FormatCheck4PX_Interfaces;
using FormatCheck4BaseManaged;

namespace FormatCheck4BaseManaged
{
    public partial class CheckMessageMultiDict
    {
        /// <summary>
        /// Wraps the native message in a handle of this wrapper's own.
        /// </summary>
        public unsafe CheckMessageMultiDict(FormatCheck.CheckMessage* nativeContainer)
        {
            _nativeContainer = (std.NativeCheckMessageMultiDict*)Module1.MakeNativeHandle(nativeContainer);
        }

        public virtual unsafe bool TryGetValue(string Key, ref ICollection<string> Values)
        {
            // MultimapFind gives null when the key is absent, and otherwise the list of values
            // stored under it.
            List<string> values = Module1.MultimapFind<string, string>(getNativeContainerRawPtr(), Key);
            if (values == null)
            {
                // On a miss Values keeps whatever the caller passed in; it is not cleared.
                return false;
            }
            Values = values;
            return true;
        }

        public virtual unsafe void Add(string Key, string Value)
        {
            // Inserts without replacing, so one key may hold several values.
            Module1.MultimapInsert(getNativeContainerRawPtr(), Key, Value);
        }

        public virtual unsafe IEnumerator<KeyValuePair<string, ICollection<string>>> GetEnumerator()
        {
            // The enumerator gets the raw pointer and takes its own handle, so it reads the live
            // container lazily, one entry per MoveNext.
            return new CheckMessageEnumerator(getNativeContainerRawPtr());
        }
    }

    public partial class CheckMessageEnumerator
    {
        /// <summary>
        /// Index of the next native entry.
        /// </summary>
        private int _position;

        public unsafe CheckMessageEnumerator(FormatCheck.CheckMessage* nativeContainer)
        {
            _nativeContainer = (std.NativeCheckMessageMultiDict*)Module1.MakeNativeHandle(nativeContainer);
        }

        public virtual unsafe bool MoveNext()
        {
            string key;
            List<string> values;
            // Asks for the entry at _position; false means the index is past the last entry, and
            // the current element then stays as it was.
            if (!Module1.MultimapEntry(getNativeContainerRawPtr(), _position, out key, out values))
            {
                return false;
            }
            // The index moves only on success, so after the end every further call keeps answering
            // false.
            _position++;
            _currentElem = new KeyValuePair<string, ICollection<string>>(key, values);
            return true;
        }
    }

    public partial class CheckMessagesMultiDict
    {
        /// <summary>
        /// A new empty native message collection.
        /// </summary>
        public unsafe CheckMessagesMultiDict() : this(Module1.NewCheckMessages())
        {
        }

        /// <summary>
        /// Wraps the native message collection in a handle of this wrapper's own.
        /// </summary>
        public unsafe CheckMessagesMultiDict(std.NativeCheckMessages* nativeContainer)
        {
            _nativeContainer = (std.NativeCheckMessagesMultiDict*)Module1.MakeNativeHandle(nativeContainer);
        }

        /// <summary>
        /// Each native message (CheckMessage*) in a wrapper of its own.
        /// </summary>
        private static unsafe List<ICheckMessagePX> ToMessages(List<IntPtr> messages)
        {
            // Each IntPtr is a native message pointer, wrapped the same way
            // CreateEmptyCheckMessage wraps a new one; ToList makes the result an eager list
            // rather than a lazy query.
            return messages.Select(m => (ICheckMessagePX)new CheckMessagePX((std.NativeCheckMessageMultiDict*)&m)).ToList();
        }

        public virtual unsafe bool TryGetValue(FormatCheck4PX_Interfaces.ResultLevel Key, ref ICollection<ICheckMessagePX> Values)
        {
            FormatCheck.ResultLevel nativeKey;
            // KeyM2N writes the native form of the managed level into nativeKey and returns a
            // pointer to it, which is dereferenced so the key is passed by value.
            List<IntPtr> messages = Module1.MultimapFind<FormatCheck.ResultLevel, IntPtr>(getNativeContainerRawPtr(), *CheckMessagePX.KeyM2N(&nativeKey, &Key));
            if (messages == null)
            {
                return false;
            }
            // Each call wraps the found pointers afresh, so two lookups give distinct wrapper
            // objects over the same native messages.
            Values = ToMessages(messages);
            return true;
        }

        public virtual unsafe void Add(FormatCheck4PX_Interfaces.ResultLevel Key, ICheckMessagePX Value)
        {
            FormatCheck.ResultLevel nativeKey;
            // The value must be a CheckMessagePX, because the cast throws InvalidCastException for
            // any other ICheckMessagePX; only its native pointer is stored, so the multimap holds
            // the same native message as the wrapper.
            Module1.MultimapInsert(getNativeContainerRawPtr(), *CheckMessagePX.KeyM2N(&nativeKey, &Key), (IntPtr)((CheckMessagePX)Value).getNativeContainerRawPtr());
        }

        public virtual unsafe IEnumerator<KeyValuePair<FormatCheck4PX_Interfaces.ResultLevel, ICollection<ICheckMessagePX>>> GetEnumerator()
        {
            // Unlike CheckMessageEnumerator, this copies every entry into a list first, so later
            // changes to the container do not show up in a walk already begun.
            var entries = new List<KeyValuePair<FormatCheck4PX_Interfaces.ResultLevel, ICollection<ICheckMessagePX>>>();
            FormatCheck.ResultLevel level;
            List<IntPtr> messages;
            for (int position = 0; Module1.MultimapEntry(getNativeContainerRawPtr(), position, out level, out messages); position++)
            {
                // Each level's pointer list is wrapped through ToMessages at copy time.
                entries.Add(new KeyValuePair<FormatCheck4PX_Interfaces.ResultLevel, ICollection<ICheckMessagePX>>((FormatCheck4PX_Interfaces.ResultLevel)level, ToMessages(messages)));
            }
            return entries.GetEnumerator();
        }
    }
}

internal partial class Module1
{
    /// <summary>
    /// A new native message with no fields.
    /// </summary>
    internal static unsafe ICheckMessagePX CreateEmptyCheckMessage()
    {
        // NewCheckMessage gives the native message, which is carried as an IntPtr and wrapped the
        // same way ToMessages wraps found messages.
        IntPtr message = (IntPtr)NewCheckMessage();
        return new CheckMessagePX((std.NativeCheckMessageMultiDict*)&message);
    }
}
