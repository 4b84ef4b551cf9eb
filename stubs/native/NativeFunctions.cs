// Stand-in for the native (C++) format-check engine: the native functions that the bridge calls.
// It is not the engine. Native objects are managed objects behind GCHandles (see NativeTypes.cs); what the
// bridge frees with delete is a block from @new (Marshal.AllocHGlobal).
// The 8-byte handles held a pointer in the first word and a shared control block in the second on 32-bit.
// On 64-bit the pointer fills both words, so the bridge's destroy() hands ReleaseSharedControlBlock the
// pointer's high half: the stand-in ignores it and keeps native objects for the life of the process, so
// ReleaseSharedControlBlock, ReleaseObject and DestroyCheckResult free nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static unsafe void* @new(uint size)
    {
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    internal static unsafe void delete(void* block)
    {
        Marshal.FreeHGlobal((IntPtr)block);
    }

    internal static unsafe void CopyNativeHandle(std.NativeHandle* to, std.NativeHandle* from)
    {
        *(IntPtr*)to = *(IntPtr*)from;
    }

    internal static unsafe void CopyNativeMultiHandle(std.NativeMultiHandle* to, std.NativeMultiHandle* from)
    {
        *(IntPtr*)to = *(IntPtr*)from;
    }

    internal static void ReleaseSharedControlBlock(uint block)
    {
    }

    internal static unsafe void sh_cpp_string_free(sbyte* str)
    {
        Marshal.FreeHGlobal((IntPtr)str);
    }

    internal static unsafe void ConvertResultLevel(FormatCheck.ResultLevel* result, int level)
    {
        *result = (FormatCheck.ResultLevel)level;
    }

    internal static unsafe char* GetWideStringChars(std.NativeWideString* str)
    {
        return (char*)str;
    }

    internal static unsafe string ConvertWideString(std.NativeWideString* str)
    {
        return new string(GetWideStringChars(str));
    }

    /// <summary>
    /// A new 8-byte handle to the native object.
    /// </summary>
    internal static unsafe void* MakeNativeHandle(void* nativeObject)
    {
        IntPtr* handle = (IntPtr*)@new(8u);
        *handle = (IntPtr)nativeObject;
        return handle;
    }

    private static unsafe void* NewObject(object target)
    {
        return (void*)GCHandle.ToIntPtr(GCHandle.Alloc(target));
    }

    private static unsafe T Target<T>(void* nativeObject)
    {
        return (T)GCHandle.FromIntPtr((IntPtr)nativeObject).Target;
    }

    internal static unsafe FormatCheck.Dictionary* NewDictionary()
    {
        return (FormatCheck.Dictionary*)NewObject(new std.multimap<string, string>());
    }

    internal static unsafe FormatCheck.DocumentBatch* NewDocumentBatch()
    {
        return (FormatCheck.DocumentBatch*)NewObject(new std.document_batch { dictionary = (IntPtr)NewDictionary() });
    }

    internal static unsafe FormatCheck.Dictionary* GetDocumentBatchDictionary(FormatCheck.DocumentBatch* batch)
    {
        return (FormatCheck.Dictionary*)Target<std.document_batch>(batch).dictionary;
    }

    internal static unsafe std._object* NewDocumentObject(object managedDocument)
    {
        return (std._object*)NewObject(new std.document_object { dictionary = (IntPtr)NewDictionary(), managed = managedDocument });
    }

    internal static unsafe FormatCheck.Dictionary* GetObjectDictionary(std._object* nativeObject)
    {
        return (FormatCheck.Dictionary*)Target<std.document_object>(nativeObject).dictionary;
    }

    internal static unsafe object GetManagedObject(std._object* nativeObject)
    {
        return Target<std.document_object>(nativeObject).managed;
    }

    internal static unsafe FormatCheck.CheckMessage* NewCheckMessage()
    {
        return (FormatCheck.CheckMessage*)NewObject(new std.check_message());
    }

    internal static unsafe void SetCheckMessageKind(FormatCheck.CheckMessage* message, FormatCheck.ICheckMessage.CheckerType type, FormatCheck.ResultLevel level)
    {
        std.check_message target = Target<std.check_message>(message);
        target.type = type;
        target.level = level;
    }

    internal static unsafe FormatCheck.ICheckMessage.CheckerType GetCheckMessageType(FormatCheck.CheckMessage* message)
    {
        return Target<std.check_message>(message).type;
    }

    internal static unsafe FormatCheck.ResultLevel GetCheckMessageLevel(FormatCheck.CheckMessage* message)
    {
        return Target<std.check_message>(message).level;
    }

    /// <summary>
    /// Messages (CheckMessage*) by level.
    /// </summary>
    internal static unsafe std.NativeCheckMessages* NewCheckMessages()
    {
        return (std.NativeCheckMessages*)NewObject(new std.multimap<FormatCheck.ResultLevel, IntPtr>());
    }

    internal static unsafe FormatCheck.CheckResult* NewCheckResult()
    {
        FormatCheck.CheckResult* result = (FormatCheck.CheckResult*)@new((uint)sizeof(FormatCheck.CheckResult));
        result->messages = (IntPtr)NewObject(new Dictionary<FormatCheck.ICheckMessage.CheckerType, IntPtr>());
        return result;
    }

    /// <summary>
    /// The result's messages of one checker type, made empty on first use.
    /// </summary>
    internal static unsafe std.NativeCheckMessages* GetCheckResultMessages(FormatCheck.CheckResult* result, FormatCheck.ICheckMessage.CheckerType type)
    {
        var byType = Target<Dictionary<FormatCheck.ICheckMessage.CheckerType, IntPtr>>((void*)result->messages);
        IntPtr messages;
        if (!byType.TryGetValue(type, out messages))
        {
            byType[type] = messages = (IntPtr)NewCheckMessages();
        }
        return (std.NativeCheckMessages*)messages;
    }

    /// <summary>
    /// A copy of the values under the key, or null when the key is absent.
    /// </summary>
    internal static unsafe List<TValue> MultimapFind<TKey, TValue>(void* map, TKey key)
    {
        List<TValue> values;
        return Target<std.multimap<TKey, TValue>>(map).TryGetValue(key, out values) ? new List<TValue>(values) : null;
    }

    internal static unsafe void MultimapInsert<TKey, TValue>(void* map, TKey key, TValue value)
    {
        Target<std.multimap<TKey, TValue>>(map).insert(key, value);
    }

    /// <summary>
    /// The entry at the index in key order, its values copied; false past the last entry.
    /// </summary>
    internal static unsafe bool MultimapEntry<TKey, TValue>(void* map, int index, out TKey key, out List<TValue> values)
    {
        std.multimap<TKey, TValue> target = Target<std.multimap<TKey, TValue>>(map);
        bool found = index < target.Count;
        key = found ? target.Keys[index] : default(TKey);
        values = found ? new List<TValue>(target.Values[index]) : null;
        return found;
    }

    internal static unsafe int NativeStreamRead(std.NativeStream* stream, byte[] buffer, int offset, int count)
    {
        return Target<System.IO.Stream>(stream).Read(buffer, offset, count);
    }

    internal static unsafe long NativeStreamSeek(std.NativeStream* stream, long offset, System.IO.SeekOrigin origin)
    {
        return Target<System.IO.Stream>(stream).Seek(offset, origin);
    }

    internal static unsafe long NativeStreamLength(std.NativeStream* stream)
    {
        return Target<System.IO.Stream>(stream).Length;
    }
}

internal static class NativeMethods
{
    internal static unsafe void DestroyCheckResult(FormatCheck.CheckResult* result)
    {
    }

    internal static unsafe void delete(void* block)
    {
        Module1.delete(block);
    }

    internal static unsafe void ReleaseObject(std._object* nativeObject)
    {
    }
}
