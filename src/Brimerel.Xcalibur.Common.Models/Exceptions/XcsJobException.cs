/*
 * Exception tied to a job id, with the same Error severity default as XcsException.
 */
namespace Brimerel.Xcalibur.Common.Models.Exceptions
{
    public class XcsJobException : XcsException
    {
        public XcsJobException(string jobId, string message, Severity severity = Severity.Error)
            : base(message, severity)
        {
            JobId = jobId;
        }

        public string JobId { get; }
    }
}
