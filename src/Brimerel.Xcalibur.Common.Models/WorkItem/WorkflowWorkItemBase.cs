/*
 * Base for work items. A work item names its workflow and version and keeps the context as a JSON
 * string. Subclasses supply JobType, and WorkflowId can be set afterwards.
 */
using Brimerel.Xcalibur.Common.Models.Workflow;
using Newtonsoft.Json;

namespace Brimerel.Xcalibur.Common.Models.WorkItem
{
    public abstract class WorkflowWorkItemBase
    {
        protected WorkflowWorkItemBase(string workflow, int version, WorkflowContextBase context)
        {
            Workflow = workflow;
            Version = version;
            // The context is serialized once here using its runtime type, so subclass properties
            // are included but later changes to the context object are not.
            JsonParametersString = JsonConvert.SerializeObject(context);
        }

        // The name of the job executor that runs this work item
        public abstract string JobType { get; }

        public string Workflow { get; }

        public int Version { get; }

        public string WorkflowId { get; set; }

        public string JsonParametersString { get; }
    }
}
