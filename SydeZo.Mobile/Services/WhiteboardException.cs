/*
 * Exception that carries a WhiteboardExceptionCode, such as NoCamera or SessionInProgress,
 * alongside the message and inner exception.
 */
using System;

namespace SydeZo.Mobile.Services
{
    class WhiteboardException : Exception
    {
        public WhiteboardException(WhiteboardExceptionCode code, string? message = null, Exception? innerException = null) : base(message, innerException)
        {
            Code = code;
        }

        public WhiteboardExceptionCode Code { get; }
    }
}
