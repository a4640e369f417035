/*
 * Shared state for an experiment workflow run: job id, injection counter and position, startup and
 * shutdown flags, error delays and error action.
 */
namespace Brimerel.Xcalibur.Common.Models.Workflow
{
    public abstract class ExperimentWorkflowContextBase : WorkflowContextBase
    {
        public string JobId { get; set; }

        /// <summary>
        /// Paired with CurrentInjection, which counts from -1 before the first run.
        /// </summary>
        public int InjectionCount { get; set; }

        // -1 until the first injection runs
        public int CurrentInjection { get; set; } = -1;

        public bool HasStartupMethod { get; set; }

        public bool HasShutdownMethod { get; set; }

        // Milliseconds
        public int PreAcquisitionUserErrorDelay { get; set; }

        // Milliseconds
        public int PostAcquisitionUserErrorDelay { get; set; }

        public ErrorActionTypes ActionOnError { get; set; }
    }
}
