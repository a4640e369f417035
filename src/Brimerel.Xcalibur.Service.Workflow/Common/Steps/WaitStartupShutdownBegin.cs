/*
 * Begins a startup or shutdown method: it flags the controller for that phase, starts an
 * acquisition and waits for SampleAcquire or a stop request.
 */
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class WaitStartupShutdownBegin : RunStepBase
    {
        public WaitStartupShutdownBegin(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        /// <summary>
        /// The shutdown block sets this to true; it is false by default, which is the startup case.
        /// </summary>
        public bool IsShutdown { get; set; }

        protected override async Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            controller.IsStartingUp = !IsShutdown;
            controller.IsShuttingDown = IsShutdown;
            controller.StartAcquisition();
            await WaitForNotification(controller, "SampleAcquire", () => controller.InjectionStopRequested);
        }
    }
}
