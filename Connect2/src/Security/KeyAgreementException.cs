/*
 * An Exception subclass whose two constructors pass a message, and optionally an inner cause,
 * straight to the base.
 */
using System;

namespace Connect2.Security
{
    public class KeyAgreementException : Exception
    {
        public KeyAgreementException(string message) : base(message)
        {
        }

        public KeyAgreementException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
