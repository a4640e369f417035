/*
 * Event data marking an experiment's end, identified by its job id only.
 */
namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public class ExperimentEndEventArgs : ExperimentEventArgsBase
    {
        public ExperimentEndEventArgs(string jobId)
            : base(jobId)
        {
        }
    }
}
