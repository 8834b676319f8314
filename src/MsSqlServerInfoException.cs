/*
 * Error type for this library's connection and lookup failures, carrying a message alone or a
 * message with an inner exception.
 */
using System;

namespace MsSqlServerInfo
{
    /// <summary>
    /// Application error
    /// </summary>
    public class MsSqlServerInfoException : System.Exception
    {
        public MsSqlServerInfoException(string message)
            : base(message)
        {
        }

        public MsSqlServerInfoException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
