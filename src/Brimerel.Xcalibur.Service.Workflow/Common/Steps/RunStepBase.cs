using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using WorkflowCore.Interface;
using WorkflowCore.Models;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    // A step of an experiment run: it acts on the run's controller, which the run host holds
    public abstract class RunStepBase : StepBodyAsync
    {
        private static readonly TimeSpan _pollInterval = TimeSpan.FromMilliseconds(50);

        private static readonly ConditionalWeakTable<IWorkflowRunController, ConcurrentQueue<string>> _notifications =
            new ConditionalWeakTable<IWorkflowRunController, ConcurrentQueue<string>>();

        protected RunStepBase(IWorkflowRunHost runHost)
        {
            RunHost = runHost;
        }

        protected IWorkflowRunHost RunHost { get; }

        public override async Task<ExecutionResult> RunAsync(IStepExecutionContext context)
        {
            var controller = RunHost.Controller;
            if (controller != null)
            {
                await Run(controller, (ExperimentWorkflowContextBase)context.Workflow.Data);
            }

            return ExecutionResult.Next();
        }

        protected abstract Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data);

        // The controller's notifications are kept in order for the run's steps, so that none is missed
        // while the workflow moves from one step to the next
        protected static void ListenToNotifications(IWorkflowRunController controller)
        {
            var notifications = _notifications.GetOrCreateValue(controller);
            controller.NotificationFired += (sender, name) => notifications.Enqueue(name);
        }

        // Takes the notifications up to the one awaited: true when it came, false when the wait was
        // interrupted or the run has ended
        protected async Task<bool> WaitForNotification(IWorkflowRunController controller, string notification,
            Func<bool> interrupted)
        {
            var notifications = _notifications.GetOrCreateValue(controller);
            while (true)
            {
                while (notifications.TryDequeue(out var name))
                {
                    if (name == notification)
                    {
                        return true;
                    }
                }

                if (interrupted() || RunHost.Controller != controller)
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
