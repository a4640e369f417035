/*
 * A job header together with the workflow work item it runs.
 */
using Brimerel.Xcalibur.Common.Models.WorkItem;

namespace Brimerel.Xcalibur.Common.Models.Queue
{
    public class JobItem : JobItemHeader
    {
        public WorkflowWorkItemBase WorkItem { get; set; }
    }
}
