/*
 * Event data for an aborted experiment: the job id plus an integer Index.
 */
namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public class ExperimentAbortedEventArgs : ExperimentEventArgsBase
    {
        public ExperimentAbortedEventArgs(string jobId, int index)
            : base(jobId)
        {
            Index = index;
        }

        public int Index { get; }
    }
}
