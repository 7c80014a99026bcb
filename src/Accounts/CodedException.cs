/*
 * An exception carrying an error code; its message falls back to the code when no detail is given.
 */
using System;

namespace Accounts
{
    public sealed class CodedException : Exception
    {
        private readonly string _errorCode;

        public CodedException(string errorCode, string detail = null)
            : base(detail ?? errorCode)
        {
            _errorCode = errorCode;
        }

        public string ErrorCode => _errorCode;
    }
}
