using System;

namespace QUAROVIK
{
    /// <summary>
    /// The exception the driver throws. ErrorCode is one of <see cref="JYDriverExceptionPublic"/>,
    /// or a code the native driver returned.
    /// </summary>
    public class JYDriverException : Exception
    {
        public JYDriverException(JYDriverExceptionPublic code, string message) : base(message)
        {
            ErrorCode = code;
        }

        public JYDriverException(JYDriverExceptionPublic code, string format, params object[] args) : this(code, string.Format(format, args))
        {
        }

        public JYDriverException(int code, string message) : this((JYDriverExceptionPublic)code, message)
        {
        }

        public JYDriverException(int code) : this(code, "Driver error " + code + ".")
        {
        }

        public JYDriverException(string message, Exception inner) : base(message, inner)
        {
            ErrorCode = inner is JYDriverException driverException ? driverException.ErrorCode : JYDriverExceptionPublic.UnKnown;
        }

        /// <summary>
        /// The error code.
        /// </summary>
        public JYDriverExceptionPublic ErrorCode { get; }
    }
}
