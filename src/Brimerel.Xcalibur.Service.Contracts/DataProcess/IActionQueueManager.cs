/*
 * Exposes a single call to resume an experiment.
 */
namespace Brimerel.Xcalibur.Service.Contracts.DataProcess
{
    public interface IActionQueueManager
    {
        void ResumeExperiment();
    }
}
