/*
 * Base exception type that carries a Severity, which is Error when none is given.
 */
using System;

namespace Brimerel.Xcalibur.Common.Models.Exceptions
{
    public class XcsException : Exception
    {
        public XcsException(string message, Severity severity = Severity.Error)
            : base(message)
        {
            Severity = severity;
        }

        public Severity Severity { get; }
    }
}
