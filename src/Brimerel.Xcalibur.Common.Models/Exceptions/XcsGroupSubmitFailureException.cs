/*
 * Exception that gathers per-group submission failures into one message.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brimerel.Xcalibur.Common.Models.Exceptions
{
    public class XcsGroupSubmitFailureException : XcsException
    {
        /// <summary>
        /// Each failure becomes "identifier: error", joined by "; ", so two failures give
        /// "Submission failed for A: x; B: y".
        /// </summary>
        public XcsGroupSubmitFailureException(List<GroupSubmitFailure> failures)
            : base("Submission failed for " + string.Join("; ", failures.Select(f => $"{f.Identifier}: {f.ErrorMessage}")))
        {
        }

        public class GroupSubmitFailure
        {
            public string Identifier { get; set; }

            public string ErrorMessage { get; set; }
        }
    }
}
