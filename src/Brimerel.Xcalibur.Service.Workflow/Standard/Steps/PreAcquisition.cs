/*
 * Standard-workflow step that adds nothing to the common PreAcquisition and behaves exactly like
 * it.
 */
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Standard.Steps
{
    public class PreAcquisition : Common.Steps.PreAcquisition
    {
        public PreAcquisition(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }
    }
}
