/*
 * Last step of a run: completes the run controller, then has the run host leave the workflow by
 * the controller's id.
 */
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class EndExperiment : RunStepBase
    {
        public EndExperiment(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            controller.Complete();
            // This only runs while the controller is still the host's current one, since
            // RunsAfterEnd is false here.
            RunHost.ExitWorkflow(controller.WorkflowId);
            return Task.CompletedTask;
        }
    }
}
