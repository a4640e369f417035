/*
 * Standard-workflow step that adds nothing to the common EndExperiment and behaves exactly like
 * it.
 */
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Standard.Steps
{
    public class EndExperiment : Common.Steps.EndExperiment
    {
        public EndExperiment(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }
    }
}
