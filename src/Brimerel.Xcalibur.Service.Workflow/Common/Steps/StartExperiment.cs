/*
 * Opening step of a run that connects the controller's events to the run's shared state before any
 * injection starts.
 */
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class StartExperiment : RunStepBase
    {
        public StartExperiment(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            // A stop, an error or a cancellation interrupts the injection that is running
            controller.StopInjectionRequested += (sender, e) => InterruptInjection(controller, e);
            // A workflow stop also ends the running injection but records no interruption, so
            // IsInjectionError keeps its earlier answer.
            controller.StopWorkflowRequested += (sender, e) => controller.InjectionStopRequested = true;
            // Queuing starts here, so notifications fired before a later wait step begins are
            // still found.
            ListenToNotifications(controller);
            return Task.CompletedTask;
        }
    }
}
