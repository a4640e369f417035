/*
 * Runs one current workflow for the job executors. It registers the common and standard workflows
 * with the WorkflowCore host, and for each job it creates a run controller, starts it and blocks
 * the caller until the workflow exits. The current controller and an AutoResetEvent are the shared
 * state. ExitWorkflow, reached from the executor or from the controller's Disposed event, releases
 * the wait, clears that state and disposes the controller.
 */
namespace Brimerel.Xcalibur.Service.Module.Workflow
{
    using System;
    using System.Threading;
    using Brimerel.Xcalibur.Service.Contracts;
    using Brimerel.Xcalibur.Service.Contracts.Workflow;
    using Brimerel.Xcalibur.Service.Workflow.Common;
    using Autofac;
    using Autofac.Extensions.DependencyInjection;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;

    using WorkflowCore.Interface;
    using Brimerel.Xcalibur.Common.Models;
    using Brimerel.Xcalibur.Common.Models.Workflow;
    using Brimerel.Xcalibur.Common.Models.WorkItem;

    internal class WorkflowRunHost : IWorkflowRunHost, IStartable, IDisposable
    {
        private readonly IWorkflowRunControllerFactory _runControllerFactory;
        private readonly IWorkflowHost _host;

        private readonly IEventNotifier _notifier;

        private readonly ILogger _logger;

        private AutoResetEvent _workflowLock;

        public IWorkflowRunController Controller { get; private set; }

        public WorkflowRunHost(
            IComponentContext context,
            IEventNotifier notifier,
            IGlobalLogger logger,
            IWorkflowRunControllerFactory factory)
        {
            // Uses the service provider the context already exposes; otherwise it wraps the
            // context as an Autofac lifetime scope, and that cast throws if the context is not
            // one.
            var serviceProvider = context is ISupportServiceProvider supportServiceProvider ? supportServiceProvider.ServiceProvider : new AutofacServiceProvider((ILifetimeScope)context);
            
            _logger = logger.GetLogger();
            _notifier = notifier;

            var host = serviceProvider.GetService<IWorkflowHost>();
            // Workflows are registered before Start, each with the context type its executor
            // deserializes job parameters into.
            host.RegisterWorkflow<CommonWorkflow, CommonContext>();
            host.RegisterWorkflow<Service.Workflow.Standard.StandardWorkflow, StandardContext>();
            _host = host;
            _runControllerFactory = factory;
        }

        public void Start()
        {
            _host.Start();
        }

        public void EnterWorkflow<T>(string jobId, WorkflowWorkItemBase workItem, T data, CancellationToken cancellationToken) where T : WorkflowContextBase
        {
            Console.WriteLine("EnterWorkflow: Job Id - " + jobId);
            _notifier.SetCancellationToken(cancellationToken);

            // The work item's Workflow string picks the controller type, and the new controller
            // replaces any previous one.
            Controller = _runControllerFactory.Create(jobId, workItem.Workflow);
            // A controller that raises Disposed ends the wait by itself, because
            // ControllerDisposed calls ExitWorkflow.
            if (Controller is DisposableObject disposable)
            {
                disposable.Disposed += ControllerDisposed;
            }

            // Each entry makes a fresh unsignalled handle, replacing any handle left by an earlier
            // run.
            _workflowLock = new AutoResetEvent(false);
            Controller.Start(workItem, data);

            // Controller is read again here because an exit during Start may already have cleared
            // it; WaitWorkflow then returns at once.
            WaitWorkflow(Controller?.WorkflowId, cancellationToken);
        }

        private void ControllerDisposed(object sender, EventArgs e)
        {
            if (sender is IWorkflowRunController controller)
            {
                ExitWorkflow(controller.WorkflowId);
            }
        }

        /// <summary>
        /// Events for any job other than the current one are only logged, and with no controller
        /// they are dropped without a log.
        /// </summary>
        public void PostEvent(string jobId, string eventName, object eventData)
        {
            if (Controller != null)
            {
                if (Controller.JobId == jobId)
                {
                    _notifier.RaiseEvent(eventName);
                }
                else
                {
                    _logger.LogWarning($"PostEvent {eventName}:  job ID not matched {Controller.JobId} - {jobId}");
                }
            }
        }

        /// <summary>
        /// Stops the WorkflowCore host that Start started.
        /// </summary>
        public void Dispose()
        {
            _host.Stop();
        }

        private void WaitWorkflow(string workflowId, CancellationToken cancellationToken)
        {
            // The wait handle is made before the controller starts, so that no exit is lost; once the workflow has exited, none is left
            var workflowLock = _workflowLock;
            if (workflowLock != null && workflowId == Controller?.WorkflowId)
            {
                workflowLock.WaitOne();
            }
        }

        public void ExitWorkflow(string workflowId)
        {
            // With no current controller, or one without a workflow ID, the call does nothing, so
            // a second exit for a run that was already cleared has no effect.
            if (Controller == null || string.IsNullOrWhiteSpace(Controller?.WorkflowId))
            {

            }
            else
            {
                _logger.LogInformation("ExitWorkflow called : " + workflowId);
                if (string.IsNullOrWhiteSpace(workflowId))
                {
                    Console.WriteLine("ExitWorkflow: workflowId is empty or blank");
                }
                else if (workflowId == Controller?.WorkflowId)
                {
                    Console.WriteLine("ExitWorkflow: CLEAR, " + Controller?.WorkflowId);

                    // Set releases the thread blocked in WaitWorkflow before the handle is closed
                    // and dropped.
                    _workflowLock?.Set();
                    _workflowLock?.Close();
                    _workflowLock = null;

                    // Controller is cleared and the Disposed handler is removed before disposing,
                    // so the controller's own Disposed event does not come back into this method.
                    var controller = Controller;
                    Controller = null;

                    if (controller is DisposableObject disposable)
                    {
                        disposable.Disposed -= ControllerDisposed;
                    }

                    controller?.Dispose();
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(Controller?.WorkflowId))
                    {
                        _logger.LogWarning("ExitWorkflow: workflowId not matched " + workflowId + " - " + Controller?.WorkflowId);
                    }
                }
            }
        }
    }
}
