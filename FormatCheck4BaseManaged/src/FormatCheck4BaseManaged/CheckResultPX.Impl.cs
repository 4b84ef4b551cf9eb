using System;
using System.Text;

using FormatCheck4PX_Interfaces;

namespace FormatCheck4BaseManaged {
    public partial class CheckResultPX {
        /// <summary>
        /// Makes a native result of its own, deleted with this wrapper.
        /// </summary>
        public unsafe CheckResultPX() : this(Module1.NewCheckResult()) {
            _autodelete = true;
        }

        /// <summary>
        /// Files the message under its checker type and level.
        /// </summary>
        public virtual unsafe bool AddMessage(ICheckMessagePX message) {
            FormatCheck.CheckMessage* nativeMessage = ((CheckMessagePX)message).getNativeContainerRawPtr();
            GetResult((CheckerType)Module1.GetCheckMessageType(nativeMessage)).Add((ResultLevel)Module1.GetCheckMessageLevel(nativeMessage), message);
            return true;
        }

        public virtual unsafe CheckMessagesPX GetResult(CheckerType checkerType) {
            return new CheckMessagesPX(Module1.GetCheckResultMessages(_checkResult, CheckMessagePX.CheckerM2N(checkerType)));
        }

        /// <summary>
        /// The messages of every checker type together.
        /// </summary>
        public virtual CheckMessagesPX GetResult() {
            CheckMessagesPX all = new CheckMessagesPX();
            foreach (CheckerType checkerType in Enum.GetValues(typeof(CheckerType))) {
                foreach (var level in GetResult(checkerType)) {
                    foreach (ICheckMessagePX message in level.Value) {
                        all.Add(level.Key, message);
                    }
                }
            }
            return all;
        }

        /// <summary>
        /// A line per message of the checker type: its file and its text.
        /// </summary>
        public virtual string GetProtocol(CheckerType checkerType) {
            StringBuilder ret = new StringBuilder();
            foreach (var level in GetResult(checkerType)) {
                foreach (ICheckMessagePX message in level.Value) {
                    ret.AppendLine(message.FirstOrDefault("file") + ": " + message.FirstOrDefault("text"));
                }
            }
            return ret.ToString();
        }
    }
}
