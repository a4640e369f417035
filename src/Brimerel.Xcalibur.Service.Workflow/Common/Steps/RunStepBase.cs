using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using WorkflowCore.Interface;
using WorkflowCore.Models;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    // A step of an experiment run: it acts on the controller of the run's own job, which the run host holds when
    // the run starts and which the run keeps to its end
    public abstract class RunStepBase : StepBodyAsync
    {
        private static readonly TimeSpan _pollInterval = TimeSpan.FromMilliseconds(50);

        private static readonly ConditionalWeakTable<ExperimentWorkflowContextBase, IWorkflowRunController> _controllers =
            new ConditionalWeakTable<ExperimentWorkflowContextBase, IWorkflowRunController>();

        private static readonly ConditionalWeakTable<IWorkflowRunController, ConcurrentQueue<string>> _notifications =
            new ConditionalWeakTable<IWorkflowRunController, ConcurrentQueue<string>>();

        private static readonly ConditionalWeakTable<IWorkflowRunController, EventArgs> _interruptions =
            new ConditionalWeakTable<IWorkflowRunController, EventArgs>();

        protected RunStepBase(IWorkflowRunHost runHost)
        {
            RunHost = runHost;
        }

        protected IWorkflowRunHost RunHost { get; }

        // Whether the step still runs once the run's controller has ended
        protected virtual bool RunsAfterEnd => false;

        public override async Task<ExecutionResult> RunAsync(IStepExecutionContext context)
        {
            var data = (ExperimentWorkflowContextBase)context.Workflow.Data;
            var controller = GetRunController(data);
            var ended = controller == null || HasEnded(controller);
            if (ended)
            {
                // The run's job has ended, or no job runs it: the run goes no further
                data.IsTerminated = true;
            }

            if (controller != null && (!ended || RunsAfterEnd))
            {
                await Run(controller, data);
            }

            return ExecutionResult.Next();
        }

        protected abstract Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data);

        // The controller of the run's job, kept from the step that first finds it at the run host
        private IWorkflowRunController GetRunController(ExperimentWorkflowContextBase data)
        {
            if (_controllers.TryGetValue(data, out var controller))
            {
                return controller;
            }

            controller = RunHost.Controller;
            return controller != null && controller.JobId == data.JobId ? _controllers.GetValue(data, d => controller) : null;
        }

        // A run's controller has ended once the run host no longer holds it: it is disposed, or another job runs
        protected bool HasEnded(IWorkflowRunController controller)
        {
            return RunHost.Controller != controller;
        }

        // The controller's notifications are kept in order for the run's steps, so that none is missed
        // while the workflow moves from one step to the next
        protected static void ListenToNotifications(IWorkflowRunController controller)
        {
            var notifications = _notifications.GetOrCreateValue(controller);
            controller.NotificationFired += (sender, name) => notifications.Enqueue(name);
        }

        // Takes the notifications up to the one awaited: true when it came. False when the wait was interrupted
        // or the run has ended first; then it takes none, so that the run's later steps still find theirs
        protected async Task<bool> WaitForNotification(IWorkflowRunController controller, string notification,
            Func<bool> interrupted)
        {
            var notifications = _notifications.GetOrCreateValue(controller);
            while (true)
            {
                var stopped = interrupted() || HasEnded(controller);
                if (notifications.Contains(notification))
                {
                    while (notifications.TryDequeue(out var name) && name != notification)
                    {
                    }

                    return true;
                }

                if (stopped)
                {
                    return false;
                }

                await Task.Delay(_pollInterval);
            }
        }

        protected static async Task WaitWhile(Func<bool> condition)
        {
            while (condition())
            {
                await Task.Delay(_pollInterval);
            }
        }

        // The injection is interrupted by what happened to it, kept when it happens: a stop, or an error
        // (InjectionErrorEventArgs)
        protected static void InterruptInjection(IWorkflowRunController controller, EventArgs e)
        {
            _interruptions.AddOrUpdate(controller, e);
            controller.InjectionStopRequested = true;
        }

        protected static bool IsInjectionError(IWorkflowRunController controller)
        {
            return _interruptions.TryGetValue(controller, out var e) && e is InjectionErrorEventArgs;
        }

        // An injection is interrupted when it is stopped, fails, or a post-processing error of an
        // earlier injection (overlap error) stops the run so that it can be re-injected
        protected static bool InjectionInterrupted(IWorkflowRunController controller)
        {
            if (controller.IsOverlapError)
            {
                controller.IsOverlapError = false;
                controller.Stop();
            }

            return controller.InjectionStopRequested;
        }
    }
}
