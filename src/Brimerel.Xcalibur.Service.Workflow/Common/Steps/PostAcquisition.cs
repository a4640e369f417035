/*
 * Settles an injection that was stopped while it ran, unless the whole workflow is being
 * terminated. An error marks it Error and pauses; any other stop marks it Stopped and completes
 * the controller as stopped.
 */
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class PostAcquisition : RunStepBase
    {
        public PostAcquisition(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override async Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            // Nothing to do when the injection ran through, or when termination was requested; the
            // resume steps complete the controller in that case.
            if (!controller.InjectionStopRequested || controller.WorkflowTerminationRequested)
            {
                return;
            }

            if (IsInjectionError(controller))
            {
                controller.UpdateInjectionStatus(data.CurrentInjection, InjectionStatus.Error);
                // The Error status stays in place for PostAcquisitionUserErrorDelay before the
                // workflow moves on to wait for a resume.
                await Task.Delay(data.PostAcquisitionUserErrorDelay);
            }
            else
            {
                controller.UpdateInjectionStatus(data.CurrentInjection, InjectionStatus.Stopped);
                controller.CompleteStopped();
            }
        }
    }
}
