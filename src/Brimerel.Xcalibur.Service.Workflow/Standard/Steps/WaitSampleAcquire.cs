/*
 * Standard-workflow step that adds nothing to the common WaitSampleAcquire and behaves exactly
 * like it.
 */
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Standard.Steps
{
    public class WaitSampleAcquire : Common.Steps.WaitSampleAcquire
    {
        public WaitSampleAcquire(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }
    }
}
