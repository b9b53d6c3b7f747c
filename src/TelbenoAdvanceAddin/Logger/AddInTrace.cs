/*
 * Writes an exception's full text, stack trace included, as a trace error.
 */
using System;
using System.Diagnostics;

namespace Telbeno.Lmo.Logger
{
    public static class AddInTrace
    {
        public static void WriteException(Exception exception) => Trace.TraceError(exception.ToString());
    }
}
