// Stand-in for the native (C++) format-check engine: the native types that the bridge holds pointers to.
// It is not the engine. A native object is a managed object of this stand-in reached through a GCHandle
// (GCHandle.ToIntPtr cast to the pointer type), the way C++/CLI's gcroot keeps one; the structs below only
// name the pointer types, except NativeDocument and CheckResult, which are blocks from Module1.@new.
using System;
using System.Collections.Generic;

namespace std
{
    /// <summary>
    /// A native wide string: NativeWideString* points at its null-terminated UTF-16 characters.
    /// </summary>
    public struct NativeWideString { }

    /// <summary>
    /// A list of schema errors, only held.
    /// </summary>
    public struct NativeSchemaErrorList { }

    /// <summary>
    /// A native input stream: a System.IO.Stream behind a GCHandle.
    /// </summary>
    public struct NativeStream { }
    public struct NativeHandle { }
    public struct NativeMultiHandle { }
    public struct NativeStringMultiDict { }
    public struct NativeDocumentMultiDict { }
    public struct NativeCheckMessageMultiDict { }
    public struct NativeCheckMessagesMultiDict { }
    public struct NativeCheckMessages { }
    public struct _object { }

    public unsafe struct NativeDocument
    {
        public _object* nativeObject;
    }

    /// <summary>
    /// A native multimap: entries ordered by key, each key's values in insertion order.
    /// </summary>
    internal class multimap<TKey, TValue> : SortedList<TKey, List<TValue>>
    {
        public void insert(TKey key, TValue value)
        {
            List<TValue> values;
            if (!TryGetValue(key, out values))
            {
                Add(key, values = new List<TValue>());
            }
            values.Add(value);
        }
    }

    /// <summary>
    /// A document batch: documents (_object*) by file name, and the batch's main dictionary.
    /// </summary>
    internal class document_batch : multimap<string, IntPtr>
    {
        public IntPtr dictionary;
    }

    /// <summary>
    /// The native twin of a managed document: its dictionary and a gcroot to the managed document.
    /// </summary>
    internal class document_object
    {
        public IntPtr dictionary;
        public object managed;
    }

    /// <summary>
    /// A check message: its fields by name, its checker type and level.
    /// </summary>
    internal class check_message : multimap<string, string>
    {
        public FormatCheck.ICheckMessage.CheckerType type;
        public FormatCheck.ResultLevel level;
    }
}

namespace FormatCheck
{
    public struct DocumentBatch { }
    public struct Dictionary { }
    public struct CheckMessage { }

    /// <summary>
    /// Holds the messages (std.NativeCheckMessages*) by checker type.
    /// </summary>
    public struct CheckResult
    {
        internal IntPtr messages;
    }

    public enum ResultLevel
    {
        error
    }

    public interface ICheckMessage
    {
        public enum CheckerType
        {
            HasSubset,
            task,
            ObjCheckers
        }
    }
}
