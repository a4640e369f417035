using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class WaitStartupShutdownResume : RunStepBase
    {
        public WaitStartupShutdownResume(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override async Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            if (controller.InjectionStopRequested && !controller.WorkflowTerminationRequested)
            {
                await WaitForNotification(controller, "WorkflowResumed", () => controller.WorkflowTerminationRequested);
                controller.InjectionStopRequested = false;
            }

            controller.IsStartingUp = false;
            controller.IsShuttingDown = false;
        }
    }
}
