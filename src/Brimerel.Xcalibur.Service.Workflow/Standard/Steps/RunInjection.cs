/*
 * Standard-workflow step that adds nothing to the common RunInjection and behaves exactly like it.
 */
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Standard.Steps
{
    public class RunInjection : Common.Steps.RunInjection
    {
        public RunInjection(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }
    }
}
