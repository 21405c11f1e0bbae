/*
 * Declares two exception types that add no members and only forward messages to Exception, so
 * callers can catch each by type.
 */
using System;
using System.Diagnostics;
namespace DorteVel.Exceptions
{
    class MelleVex : Exception
    {
        [DebuggerStepThrough]
        public MelleVex() { }
        [DebuggerStepThrough]
        public MelleVex(string message) : base(message) { }
        [DebuggerStepThrough]
        public MelleVex(string message, Exception innerException) : base(message, innerException) { }
    }

    class CancelledException : Exception
    {
        /// <summary>
        /// The parameterless form carries the fixed message "By user.".
        /// </summary>
        [DebuggerStepThrough]
        public CancelledException()
            : base("By user.") { }

        [DebuggerStepThrough]
        public CancelledException(string message) : base(message) { }
    }
}
