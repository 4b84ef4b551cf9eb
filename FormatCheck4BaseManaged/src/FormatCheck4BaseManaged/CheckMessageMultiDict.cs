/*
 * Wraps native check-message containers in managed multi-dictionary interfaces:
 * CheckMessageMultiDict maps string keys to the string values of one message, and
 * CheckMessagesMultiDict maps result levels to messages. Every wrapper here keeps a pointer to an
 * 8-byte handle of two 32-bit words. The first word is read as the native object pointer, and
 * destroy passes a nonzero second word to ReleaseSharedControlBlock, deletes the handle and nulls
 * the field. CheckMessagePX builds a new message by converting the managed checker type and level
 * to native values and adding file, text and xpath entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using FormatCheck4PX_Interfaces;

namespace FormatCheck4BaseManaged
{
    public partial class CheckMessageMultiDict : IMultiDictionaryT<string, string>, IDisposable
    {
        /// <summary>
        /// Points at the 8-byte handle this wrapper allocates in its constructor; null when that
        /// allocation failed or after destroy.
        /// </summary>
        protected unsafe std.NativeCheckMessageMultiDict* _nativeContainer;

        public unsafe CheckMessageMultiDict(std.NativeCheckMessageMultiDict* nativeContainer)
        {
            // Allocates a fresh 8-byte handle and zeroes both words before copying into it, so the
            // caller's handle is only read and is never deleted by this wrapper.
            std.NativeCheckMessageMultiDict* allocated = (std.NativeCheckMessageMultiDict*)Module1.@new(8u);
            std.NativeCheckMessageMultiDict* handle;
            if (allocated != null)
            {
                ((uint*)allocated)[0] = 0;
                ((uint*)allocated)[1] = 0;
                Module1.CopyNativeMultiHandle((std.NativeMultiHandle*)allocated, (std.NativeMultiHandle*)nativeContainer);
                handle = allocated;
            }
            else
            {
                handle = null;
            }
            // If the allocation returned null the field stays null, and destroy then does nothing
            // for this object.
            _nativeContainer = handle;
        }

        /// <summary>
        /// Returns an empty string both when the key is absent and when its collection is empty, so
        /// callers cannot tell the two apart; otherwise returns the first value the collection
        /// enumerates.
        /// </summary>
        public virtual string FirstOrDefault(string Key)
        {
            ICollection<string> values = null;
            if (!TryGetValue(Key, ref values))
            {
                return "";
            }
            IEnumerator<string> enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                return "";
            }
            return enumerator.Current;
        }

        /// <summary>
        /// Same lookup as FirstOrDefault, but the missing-key case and the empty-collection case
        /// both throw a plain Exception instead of returning a default.
        /// </summary>
        public virtual string FindOrThrow(string Key)
        {
            ICollection<string> values = null;
            bool found = TryGetValue(Key, ref values);
            if (!found)
            {
                throw new Exception("значение не найдено в контейнере");
            }
            IEnumerator<string> enumerator = values.GetEnumerator();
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
        /// Dereferences the handle's first word as the native message pointer, so it needs a live
        /// handle and belongs before Dispose; getNativeContainer returns the same pointer.
        /// </summary>
        public unsafe virtual FormatCheck.CheckMessage* getNativeContainerRawPtr()
        {
            return *(FormatCheck.CheckMessage**)_nativeContainer;
        }

        public unsafe virtual FormatCheck.CheckMessage* getNativeContainer()
        {
            return *(FormatCheck.CheckMessage**)_nativeContainer;
        }

        /// <summary>
        /// Releases the second handle word through ReleaseSharedControlBlock when it is nonzero,
        /// then deletes the handle; nulling the field afterwards turns any later call into a no-op.
        /// </summary>
        protected unsafe void destroy()
        {
            std.NativeCheckMessageMultiDict* container = _nativeContainer;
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
        /// Both branches call destroy, so the native handle is freed whether the object is disposed
        /// explicitly or finalized.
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

        ~CheckMessageMultiDict()
        {
            Dispose(false);
        }

        /// <summary>
        /// SuppressFinalize keeps the finalizer from running after an explicit dispose; destroy has
        /// already nulled the field in any case.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class CheckMessagePX : CheckMessageMultiDict, ICheckMessagePX
    {
        /// <summary>
        /// Fills the caller's result slot by passing the managed level, as its integer value, to
        /// ConvertResultLevel, and returns that same pointer so the call can be dereferenced
        /// inline.
        /// </summary>
        public static unsafe FormatCheck.ResultLevel* KeyM2N(FormatCheck.ResultLevel* result, FormatCheck4PX_Interfaces.ResultLevel* key)
        {
            Module1.ConvertResultLevel(result, (int)*key);
            return result;
        }

        /// <summary>
        /// A plain numeric cast: a managed checker type maps to the native value with the same
        /// number, so both enums must keep matching values.
        /// </summary>
        public static FormatCheck.ICheckMessage.CheckerType CheckerM2N(FormatCheck4PX_Interfaces.CheckerType mtype)
        {
            return (FormatCheck.ICheckMessage.CheckerType)mtype;
        }

        /// <summary>
        /// Wraps an existing native message; the base constructor copies its handle.
        /// </summary>
        public unsafe CheckMessagePX(std.NativeCheckMessageMultiDict* ptr) : base(ptr)
        {
        }

        /// <summary>
        /// A new native message of the checker type and level, its fields under file, text and xpath.
        /// </summary>
        public unsafe CheckMessagePX(CheckerType checkerType, FormatCheck4PX_Interfaces.ResultLevel level, string fileName, string text, string xpath)
            : base(Module1.NewCheckMessage())
        {
            // Order matters: the base constructor has already copied the handle returned by
            // NewCheckMessage, so the raw pointer is usable here; nativeLevel is a stack slot that
            // KeyM2N fills before SetCheckMessageKind reads it.
            FormatCheck.ResultLevel nativeLevel;
            Module1.SetCheckMessageKind(getNativeContainerRawPtr(), CheckerM2N(checkerType), *KeyM2N(&nativeLevel, &level));
            Add("file", fileName);
            Add("text", text);
            Add("xpath", xpath);
        }
    }

    public partial class CheckMessageEnumerator : IEnumerator<KeyValuePair<string, ICollection<string>>>
    {
        /// <summary>
        /// Holds the pair Current returns; Reset sets it to an empty key with a null collection.
        /// </summary>
        protected KeyValuePair<string, ICollection<string>> _currentElem;
        protected unsafe std.NativeCheckMessageMultiDict* _nativeContainer;

        public unsafe virtual FormatCheck.CheckMessage* getNativeContainerRawPtr()
        {
            return *(FormatCheck.CheckMessage**)_nativeContainer;
        }

        public virtual KeyValuePair<string, ICollection<string>> Current
        {
            get
            {
                return _currentElem;
            }
        }

        /// <summary>
        /// Replaces only the cached current element; the native handle is left as it is.
        /// </summary>
        public virtual void Reset()
        {
            KeyValuePair<string, ICollection<string>> emptyElem = new KeyValuePair<string, ICollection<string>>("", null);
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
        /// Same release sequence as CheckMessageMultiDict.destroy, applied to this enumerator's own
        /// handle.
        /// </summary>
        protected unsafe void destroy()
        {
            std.NativeCheckMessageMultiDict* container = _nativeContainer;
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

        ~CheckMessageEnumerator()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class CheckMessagesMultiDict : IMultiDictionaryT<FormatCheck4PX_Interfaces.ResultLevel, ICheckMessagePX>, IDisposable
    {
        protected unsafe std.NativeCheckMessagesMultiDict* _nativeContainer;

        /// <summary>
        /// Unlike the string dictionaries, a missing key or an empty collection yields a new
        /// message from CreateEmptyCheckMessage rather than an empty string or null.
        /// </summary>
        public virtual ICheckMessagePX FirstOrDefault(FormatCheck4PX_Interfaces.ResultLevel Key)
        {
            ICollection<ICheckMessagePX> values = null;
            if (!TryGetValue(Key, ref values))
            {
                return Module1.CreateEmptyCheckMessage();
            }
            IEnumerator<ICheckMessagePX> enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                return Module1.CreateEmptyCheckMessage();
            }
            return enumerator.Current;
        }

        public virtual ICheckMessagePX FindOrThrow(FormatCheck4PX_Interfaces.ResultLevel Key)
        {
            ICollection<ICheckMessagePX> values = null;
            bool found = TryGetValue(Key, ref values);
            if (!found)
            {
                throw new Exception("значение не найдено в контейнере");
            }
            IEnumerator<ICheckMessagePX> enumerator = values.GetEnumerator();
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
        /// Reads the handle's first word as the native message-list pointer; usable only while the
        /// handle is live, before Dispose.
        /// </summary>
        public unsafe virtual std.NativeCheckMessages* getNativeContainerRawPtr()
        {
            return *(std.NativeCheckMessages**)_nativeContainer;
        }

        public unsafe virtual std.NativeCheckMessages* getNativeContainer()
        {
            return *(std.NativeCheckMessages**)_nativeContainer;
        }

        protected unsafe void destroy()
        {
            std.NativeCheckMessagesMultiDict* container = _nativeContainer;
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

        ~CheckMessagesMultiDict()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Message-list wrapper: the pointer constructor hands the native list straight to the base,
    /// and the parameterless one relies on the base's default construction.
    /// </summary>
    public class CheckMessagesPX : CheckMessagesMultiDict, ICheckMessagesPX
    {
        public unsafe CheckMessagesPX(std.NativeCheckMessages* nativeCheckMessages) : base(nativeCheckMessages)
        {
        }

        public CheckMessagesPX()
        {
        }
    }
}
