/*
 * Interface through which workflow steps reach the host of experiment runs; EndExperiment calls
 * ExitWorkflow with the run controller's WorkflowId.
 */
using System.Threading;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Common.Models.WorkItem;

namespace Brimerel.Xcalibur.Service.Contracts.Workflow
{
    public interface IWorkflowRunHost
    {
        /// <summary>
        /// Steps treat a run as ended once this no longer returns the controller they kept.
        /// </summary>
        IWorkflowRunController Controller { get; }

        void EnterWorkflow<T>(string jobId, WorkflowWorkItemBase workItem, T data, CancellationToken cancellationToken)
            where T : WorkflowContextBase;

        void ExitWorkflow(string workflowId);

        void PostEvent(string jobId, string eventName, object eventData);
    }
}
