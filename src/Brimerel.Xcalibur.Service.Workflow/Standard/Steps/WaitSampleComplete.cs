/*
 * Standard-workflow step that adds nothing to the common WaitSampleComplete and behaves exactly
 * like it.
 */
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Standard.Steps
{
    public class WaitSampleComplete : Common.Steps.WaitSampleComplete
    {
        public WaitSampleComplete(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }
    }
}
