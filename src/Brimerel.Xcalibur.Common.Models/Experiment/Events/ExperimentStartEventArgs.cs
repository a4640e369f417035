/*
 * Event data marking an experiment's start, identified by its job id only.
 */
namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public class ExperimentStartEventArgs : ExperimentEventArgsBase
    {
        public ExperimentStartEventArgs(string jobId)
            : base(jobId)
        {
        }
    }
}
