/*
 * Raised for failed server requests, keeping the original failure as the inner exception.
 */
using System;

namespace Telbeno.Lmo.ExceptionHandler
{
    public class TelbenoServiceException : SystemException
    {
        public TelbenoServiceException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
