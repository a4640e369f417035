/*
 * Work item built from a CommonContext, with a fixed JobType string naming the executor that runs
 * it.
 */
using Brimerel.Xcalibur.Common.Models.Workflow;

namespace Brimerel.Xcalibur.Common.Models.WorkItem
{
    public class CommonWorkItem : WorkflowWorkItemBase
    {
        public CommonWorkItem(string workflow, int version, CommonContext context)
            : base(workflow, version, context)
        {
        }

        public override string JobType => "CommonAcquireXItem";
    }
}
