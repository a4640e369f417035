/*
 * Closes a startup or shutdown phase. After any resume wait inherited from WaitWorkflowResume, it
 * clears the stop flag and both phase flags. It then completes the controller if termination was
 * requested.
 */
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class WaitStartupShutdownResume : WaitWorkflowResume
    {
        public WaitStartupShutdownResume(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override async Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            await base.Run(controller, data);
            // Cleared so that a stop handled during the phase does not carry into the next step.
            controller.InjectionStopRequested = false;
            controller.IsStartingUp = false;
            controller.IsShuttingDown = false;
            if (controller.WorkflowTerminationRequested)
            {
                controller.Complete();
            }
        }
    }
}
