/*
 * Runs a queued job as a workflow by casting the job's work item to TW and deserializing its JSON
 * parameters into TC. It then hands both to the run host on a thread-pool task, which blocks until
 * the workflow exits. Success returns null, and a failure inside the workflow returns the
 * exception text. The host's ExitWorkflow is called both inside the task and after it.
 */
namespace Brimerel.Xcalibur.Service.Module.Workflow.Executor
{
    using System;
    using System.Threading.Tasks;
    using System.Threading;
    using Brimerel.Xcalibur.Common.Models.Queue;
    using Brimerel.Xcalibur.Service.Contracts.Workflow;
    using System.Reactive.Linq;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using Brimerel.Xcalibur.Service.Contracts;
    using Brimerel.Xcalibur.Common.Models;
    using Brimerel.Xcalibur.Common.Models.WorkItem;
    using Brimerel.Xcalibur.Common.Models.Workflow;

    class WorkflowExecutorBase<TW, TC> : DisposableObject, Contracts.Queue.IJobExecutor 
        where TW : WorkflowWorkItemBase
        where TC : WorkflowContextBase
    {
        protected IWorkflowRunHost RunHost { get; }

        protected ILogger Logger { get; }

        public WorkflowExecutorBase(IWorkflowRunHost runHost, IGlobalLogger logger)
        {
            RunHost = runHost;
            Logger = logger.GetLogger();
        }

        public async Task<string> Process(JobItem jobItem, CancellationToken cancellationToken, IProgress<ProgressChangedEventArgs> progress)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // An item of any other type throws InvalidCastException here, before the try block, so
            // ExitWorkflow is not reached on that path.
            var workItem = (TW)jobItem.WorkItem;

            try
            {
                var data = JsonConvert.DeserializeObject<TC>(workItem.JsonParametersString);
                
                // If the token is cancelled before the task starts, RunWorkflow never runs and the
                // await throws instead of returning a string.
                return await Task.Run(() => RunWorkflow(jobItem, workItem, data, cancellationToken), cancellationToken);
            }
            finally
            {
                RunHost.ExitWorkflow(workItem.WorkflowId);
            }
        }

        private string RunWorkflow<T>(JobItem jobItem, TW workItem, T data, CancellationToken cancellationToken) 
            where T : WorkflowContextBase 
        {
            try
            {
                RunHost.EnterWorkflow(jobItem.Id, workItem, data, cancellationToken);
            }
            catch (Exception ex)
            {
                // Failures from entering or running the workflow become the returned string rather
                // than an exception, so the queue sees them as a result value.
                return ex.ToString();
            }
            finally
            {
                RunHost.ExitWorkflow(workItem.WorkflowId);
            }

            return null;
        }
    }
}
