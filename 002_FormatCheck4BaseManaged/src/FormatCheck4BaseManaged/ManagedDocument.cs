using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using std;
using FormatCheck;
using FormatCheck4PX_Interfaces;

namespace FormatCheck4BaseManaged {
    public partial class ManagedDocument : IManagedDocument, IDisposable {
        protected unsafe NativeDocument* _nativeDocument;
        protected System.IO.Stream _content;
        protected StringStringMultiDictImplementation _dictionary;

        ~ManagedDocument() {
            destroy();
        }

        private void DisposeManaged() {
            destroy();
        }

        private void DisposeFinalize() {
            destroy();
        }

        public virtual System.IO.Stream Content() => _content;

        public virtual IStringStringMultiDictionary Dictionary() => _dictionary;

        public virtual void Close() {
            if (_content != null) {
                _content.Close();
                _content.Dispose();
            }
        }

        public unsafe ManagedDocument(string fileName) {
            _nativeDocument = null;
            // FileMode.Open throws if the file does not exist. This instance owns the stream, and
            // only Close disposes it.
            _content = new System.IO.FileStream(fileName, System.IO.FileMode.Open);
            _dictionary = null;
            init();
        }

        public unsafe ManagedDocument(System.IO.Stream content) {
            _nativeDocument = null;
            _content = content;
            _dictionary = null;
            init();
        }

        public unsafe ManagedDocument() {
            _nativeDocument = null;
            _content = null;
            _dictionary = null;
            init();
        }

        /// <summary>
        /// The nested native object is released before the document is deleted, because its pointer
        /// is read from the document and cannot be reached after the delete.
        /// </summary>
        unsafe void destroy() {
            NativeDocument* document = _nativeDocument;

            if (document != null) {
                _object* ptr = document->nativeObject;

                if (ptr != null) 
                    NativeMethods.ReleaseObject(ptr);
                
                NativeMethods.delete(document);
            }
        }

        /// <summary>
        /// Reads into a managed array, then copies it into the native buffer. The return value is
        /// the number of bytes actually read, which can be fewer than count, and is 0 at end of
        /// stream.
        /// </summary>
        int read(System.IntPtr buffer, int offset, int count) {
            byte[] temp = new byte[count];
            int result = _content.Read(temp, offset, count);
            Marshal.Copy(temp, 0, buffer, temp.Length);
            return result;
        }

        long seek(long offset, System.IO.SeekOrigin origin) {
            return _content.Seek(offset, origin);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                DisposeManaged();
            } else {
                DisposeFinalize();
            }
        }

        /// <summary>
        /// destroy leaves _nativeDocument set, so suppressing the finalizer is what keeps destroy
        /// from running a second time.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
