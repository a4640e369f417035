/*
 * Work item built from a StandardContext, with the fixed JobType "StandardItem" naming its
 * executor.
 */
using Brimerel.Xcalibur.Common.Models.Workflow;

namespace Brimerel.Xcalibur.Common.Models.WorkItem
{
    public class StandardWorkItem : WorkflowWorkItemBase
    {
        public StandardWorkItem(string workflow, int version, StandardContext context)
            : base(workflow, version, context)
        {
        }

        public override string JobType => "StandardItem";
    }
}
