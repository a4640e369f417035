// Stand-in for the Xcalibur service's data-processing queue (IActionQueueManager): there is no data processing
// here, so resuming the experiment's processing only writes to the log.
using Brimerel.Xcalibur.Service.Contracts.DataProcess;
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Stubs
{
    public class ActionQueueManager : IActionQueueManager
    {
        private readonly ILogger _logger;

        public ActionQueueManager(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("DataProcess");
        }

        public void ResumeExperiment()
        {
            _logger.LogInformation("Data processing of the experiment resumed");
        }
    }
}
