/*
 * Presents a managed Stream and a string multi-dictionary as a document that is paired with a
 * NativeDocument pointer, which destroy releases and deletes. Each constructor clears the pointer
 * and then calls init. Only the file-name constructor marks the stream as owned, so Dispose closes
 * the content only in that case, while the finalizer path only runs destroy. The read and seek
 * helpers pass stream data to a buffer given as a raw pointer and move the stream position.
 */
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
        /// <summary>
        /// This is set true only by the file-name constructor, so a stream passed in is left for
        /// the caller to close.
        /// </summary>
        private bool _ownsContent;

        ~ManagedDocument() {
            destroy();
        }

        private void DisposeManaged() {
            if (_ownsContent)
                Close();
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
            // Close or Dispose disposes it.
            _content = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            _ownsContent = true;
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

        unsafe void destroy() {
            NativeDocument* document = _nativeDocument;

            if (document != null) {
                // The wrapped native object is released before its holder is deleted, and the
                // field is then cleared so a second destroy does nothing.
                _object* ptr = document->nativeObject;

                if (ptr != null) 
                    NativeMethods.ReleaseObject(ptr);
                
                NativeMethods.delete(document);
                _nativeDocument = null;
            }
        }

        int read(System.IntPtr buffer, int offset, int count) {
            // The bytes are read into a managed array of count bytes and then copied to buffer
            // plus offset, and the method returns the count the stream reported, which can be
            // below count near the end.
            byte[] temp = new byte[count];
            int result = _content.Read(temp, 0, count);
            Marshal.Copy(temp, 0, buffer + offset, temp.Length);
            return result;
        }

        long seek(long offset, System.IO.SeekOrigin origin) {
            // The stream's new position is returned as reported by the stream.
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
        /// Suppressing the finalizer keeps destroy from running again once Dispose has run.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
