/*
 * Wraps a native CheckResult pointer and adds name tables keyed by checker type, plus a protocol
 * text built from a range of checker types. The pointer comes in through the constructor and can
 * be read back through GetNativeResult. Dispose and the finalizer destroy and delete the native
 * object only when _autodelete is true, then clear the pointer so a second pass does nothing.
 */
using System.Runtime.ExceptionServices;

using System.Collections.Generic;
using System.Text;
using System;
using System.Security;

using FormatCheck;
using FormatCheck4PX_Interfaces;

namespace FormatCheck4BaseManaged {
    public partial class CheckResultPX : ICheckResultPX, IDisposable {
        /// <summary>
        /// Both maps are keyed by the int value of a CheckerType, and the getters throw
        /// KeyNotFoundException for a type with no entry.
        /// </summary>
        protected readonly Dictionary<int, string> _checkerNames;
        protected readonly Dictionary<int, string> _checkerNodeNames;

        protected unsafe CheckResult* _checkResult;
        protected bool _autodelete;

        public unsafe CheckResultPX(CheckResult* cr) {
            _checkerNames = new Dictionary<int, string>();
            _checkerNodeNames = new Dictionary<int, string>();
            _checkResult = cr;
            // The flag is left false here, so this wrapper does not free the native result unless
            // it is set later.
            _autodelete = false;
        }

        ~CheckResultPX() {
            DisposeFinalize();
        }

        private void DisposeFinalize() {
            DisposeDeleteObject();
        }

        private unsafe void DisposeDeleteObject() {
            if (_autodelete) {
                CheckResult* cr = _checkResult;

                if (cr != null) {
                    NativeMethods.DestroyCheckResult(cr);
                    NativeMethods.delete(cr);
                    // Clearing the pointer makes a later Dispose or finalizer call skip both
                    // native calls.
                    _checkResult = null;
                }
            }
        }

        public string GetCheckerName(CheckerType checkerType) {
            return _checkerNames[(int)checkerType];
        }

        public string GetCheckerNodeName(CheckerType checkerType) {
            return _checkerNodeNames[(int)checkerType];
        }

        public virtual ICheckMessagesPX GetResultI(CheckerType checkerType) => GetResult(checkerType);

        public virtual ICheckMessagesPX GetResultI() => GetResult();

        public virtual string GetProtocol() {
            StringBuilder ret = new StringBuilder();

            // The loop increments the enum from HasSubset up to but not including ObjCheckers, and
            // appends each type's protocol in enum order.
            for (CheckerType checkerType = CheckerType.HasSubset; checkerType != CheckerType.ObjCheckers; ++checkerType) {
                ret.Append(GetProtocol(checkerType));
            }

            return ret.ToString();
        }
        public unsafe CheckResult* GetNativeResult() => _checkResult;

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                DisposeDeleteObject();
            } else {
                DisposeFinalize();
            }
        }

        /// <summary>
        /// Suppressing the finalizer keeps the native result from being looked at again after Dispose.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
