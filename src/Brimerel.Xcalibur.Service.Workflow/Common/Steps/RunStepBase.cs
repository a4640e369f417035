using System;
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
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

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

        // True when the notification came; false when the wait was interrupted or the run has ended
        protected async Task<bool> WaitForNotification(IWorkflowRunController controller, string notification,
            Func<bool> interrupted)
        {
            var received = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnNotificationFired(object sender, string name)
            {
                if (name == notification)
                {
                    received.TrySetResult(true);
                }
            }

            controller.NotificationFired += OnNotificationFired;
            try
            {
                while (!received.Task.IsCompleted && !interrupted() && RunHost.Controller == controller)
                {
                    await Task.WhenAny(received.Task, Task.Delay(PollInterval));
                }

                return received.Task.IsCompleted;
            }
            finally
            {
                controller.NotificationFired -= OnNotificationFired;
            }
        }

        // An injection is interrupted when it is stopped, fails, or a post-processing error of an
        // earlier injection (overlap error) stops the run so that it can be re-injected
        protected static bool InjectionInterrupted(IWorkflowRunController controller)
        {
            if (controller.IsOverlapError)
            {
                controller.IsOverlapError = false;
                controller.IsAcquiringDuringOverlapError = true;
                controller.Stop();
            }

            return controller.InjectionStopRequested;
        }
    }
}
