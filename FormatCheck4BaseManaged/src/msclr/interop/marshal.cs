/*
 * Ties native string buffers to managed lifetimes. marshal_context gathers objects in a cleanup
 * list and, when disposed, disposes each entry that implements IDisposable. NativeBuffer releases
 * its pointer through sh_cpp_string_free, and HGlobalUnicodeString holds a UTF-16 copy of a
 * managed string in HGlobal memory until it is disposed or finalized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    internal class context_node_base
    {
        public context_node_base()
        {
        }

        public static bool _Needs_Context = true;
    }

    internal class marshal_context : IDisposable
    {
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context()
        {
        }

        /// <summary>
        /// Entries are disposed in insertion order; entries that do not implement IDisposable are
        /// skipped.
        /// </summary>
        private void DisposeCleanupListElements()
        {
            foreach (object disposableObj in _clean_up_list)
            {
                IDisposable disposableEntity = disposableObj as IDisposable;
                if (disposableEntity != null)
                {
                    disposableEntity.Dispose();
                }
            }
        }

        /// <summary>
        /// marshal_context's Destructor.
        /// This method deletes any native memory that the contextless functions have passed back to the
        /// marshal_context.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose walks the list; marshal_context has no finalizer, so
            // entries are not disposed through the context unless Dispose is called.
            if (disposing)
            {
                DisposeCleanupListElements();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class NativeBuffer : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                Module1.sh_cpp_string_free(this._ptr);
            }
            else
            {
                Module1.sh_cpp_string_free(this._ptr);
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~NativeBuffer()
        {
            this.Dispose(false);
        }
    }

    internal class HGlobalUnicodeString : context_node_base, IDisposable
    {
        private IntPtr _ip;

        /// <summary>
        /// Copies the string into HGlobal memory and writes its address to the caller's pointer,
        /// which stays usable only until this object is disposed or finalized; a null string yields
        /// IntPtr.Zero.
        /// </summary>
        public unsafe HGlobalUnicodeString(char** _to_object, string _from_object)
        {
            this._ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)this._ip.ToPointer();
        }

        /// <summary>
        /// Zeroing _ip after freeing means a second call frees nothing.
        /// </summary>
        private void FreeBuffer()
        {
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
                _ip = IntPtr.Zero;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.FreeBuffer();
            }
            else
            {
                this.FreeBuffer();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~HGlobalUnicodeString()
        {
            this.Dispose(false);
        }
    }
}
