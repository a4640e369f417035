// Stand-in for the Xcalibur service's audit trail (ISimpleAuditManager): writes each audit record to the log.
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Stubs
{
    public class LogAuditManager : ISimpleAuditManager
    {
        private readonly ILogger _logger;

        public LogAuditManager(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("Audit");
        }

        public void LogEventRecord(string source, string description, string message)
        {
            _logger.LogInformation("[{Source}] {Description} - {Message}", source, description, message);
        }
    }
}
