/*
 * Event data for a skipped injection: the job id and an integer Index.
 */
namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public class ExperimentInjectionSkippedEventArgs : ExperimentEventArgsBase
    {
        public ExperimentInjectionSkippedEventArgs(string jobId, int index)
            : base(jobId)
        {
            Index = index;
        }

        public int Index { get; }
    }
}
