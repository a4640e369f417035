/*
 * Standard-workflow step that adds nothing to the common DoAcquisition and behaves exactly like
 * it.
 */
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Standard.Steps
{
    public class DoAcquisition : Common.Steps.DoAcquisition
    {
        public DoAcquisition(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }
    }
}
