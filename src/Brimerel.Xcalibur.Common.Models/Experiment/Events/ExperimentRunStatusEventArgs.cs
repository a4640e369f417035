/*
 * Snapshot of a job's workflow run status together with whether stop, resume and pause are
 * currently allowed. The example program prints it as JSON for its status command.
 */
namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public class ExperimentRunStatusEventArgs : ExperimentEventArgsBase
    {
        public ExperimentRunStatusEventArgs(string jobId, WorkflowRunStatus status, bool canStop, bool canResume, bool canPause)
            : base(jobId)
        {
            Status = status;
            CanStop = canStop;
            CanResume = canResume;
            CanPause = canPause;
        }

        public WorkflowRunStatus Status { get; }

        public bool CanStop { get; }

        public bool CanResume { get; }

        public bool CanPause { get; }
    }
}
