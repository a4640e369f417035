// Stand-in for the Xcalibur service's global logger (IGlobalLogger): hands out a logger of the host's logging.
using Brimerel.Xcalibur.Service.Contracts;
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Stubs
{
    public class GlobalLogger : IGlobalLogger
    {
        private readonly ILogger _logger;

        public GlobalLogger(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("Xcalibur");
        }

        public ILogger GetLogger()
        {
            return _logger;
        }
    }
}
