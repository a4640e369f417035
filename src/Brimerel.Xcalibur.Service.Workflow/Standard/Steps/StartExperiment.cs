/*
 * Standard-workflow step that adds nothing to the common StartExperiment and behaves exactly like
 * it.
 */
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Standard.Steps
{
    public class StartExperiment : Common.Steps.StartExperiment
    {
        public StartExperiment(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }
    }
}
