/*
 * Supplies a shared ILogger instance.
 */
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Service.Contracts
{
    public interface IGlobalLogger
    {
        ILogger GetLogger();
    }
}
