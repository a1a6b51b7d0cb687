/*
 * Exception type that WindowWrapper getters and setters throw when a native window query fails,
 * with the three usual Exception constructors for message and inner exception.
 */
using System;

namespace Evritra.Voice.ActionEngine.WindowManagement {
    /// <summary>
    /// Exception type vocabulary within WindowWrapper.cs for Evritra.Voice.ActionEngine.
    /// </summary>
    public class WindowWrapperException : Exception {
        public WindowWrapperException()
            : base() {
        }
        public WindowWrapperException(string message)
                   : base(message) {
        }
        public WindowWrapperException(string message, Exception inner)
                   : base(message, inner) {
        }
    }
}
