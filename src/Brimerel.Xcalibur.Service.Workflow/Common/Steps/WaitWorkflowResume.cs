/*
 * After an injection stop that did not end the workflow, waits for the run to be resumed. With
 * RetryInjection as the error action, an injection error resumes the controller here. Otherwise
 * the resume must come from elsewhere. It waits for WorkflowResumed, then until the controller
 * reports Started, and it gives up on termination or when the run ends.
 */
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class WaitWorkflowResume : RunStepBase
    {
        public WaitWorkflowResume(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override async Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            // A termination request skips the wait, so the following steps can complete the
            // controller.
            if (controller.InjectionStopRequested && !controller.WorkflowTerminationRequested)
            {
                if (IsInjectionError(controller) && data.ActionOnError == ErrorActionTypes.RetryInjection)
                {
                    controller.Resume();
                }

                await WaitForNotification(controller, "WorkflowResumed", () => controller.WorkflowTerminationRequested);

                // The resume has ended once the run is started again: until then the controller acts on nothing else
                await WaitWhile(() => controller.Status != WorkflowRunStatus.Started &&
                                      !controller.WorkflowTerminationRequested && !HasEnded(controller));
            }
        }
    }
}
