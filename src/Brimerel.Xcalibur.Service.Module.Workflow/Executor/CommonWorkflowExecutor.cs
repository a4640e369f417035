/*
 * Binds the shared job-executor logic to CommonWorkItem jobs, whose JSON parameters become a
 * CommonContext; the constructor only forwards the run host and logger to the base class.
 */
namespace Brimerel.Xcalibur.Service.Module.Workflow.Executor
{
    using Brimerel.Xcalibur.Service.Contracts.Workflow;
    using Brimerel.Xcalibur.Service.Utilities;
    using Brimerel.Xcalibur.Common.Models.WorkItem;
    using Brimerel.Xcalibur.Common.Models.Workflow;
    using Brimerel.Xcalibur.Service.Contracts;

    class CommonWorkflowExecutor : WorkflowExecutorBase<CommonWorkItem, CommonContext>
    {
        public CommonWorkflowExecutor(IWorkflowRunHost runHost, IGlobalLogger logger) : base(runHost, logger)
        {
        }
    }
}
