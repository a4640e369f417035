/*
 * Last step of each injection pass, deciding after a stop whether the loop repeats the injection.
 * A requested termination completes the controller. Otherwise, a stop that the run survived clears
 * the stop flag. When the current injection still needs acquiring, it steps CurrentInjection back
 * so that the next RunInjection returns to it.
 */
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class WaitInjectionResume : RunStepBase
    {
        public WaitInjectionResume(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            if (controller.WorkflowTerminationRequested)
            {
                controller.Complete();
            }
            else if (controller.InjectionStopRequested && !HasEnded(controller))
            {
                controller.InjectionStopRequested = false;

                // The resume re-injected this injection (and those after a post-processing failure),
                // which the instrument acquires into a new raw file
                if (IsToBeAcquired(controller.Experiment.Injections[data.CurrentInjection].Status))
                {
                    // With CurrentInjection at 4 this sets 3; RunInjection then increments it back
                    // to 4, so injection 4 runs again.
                    data.CurrentInjection--;
                    controller.SetNeedUpdateFileName();
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Completed is not among these statuses, so a finished injection is not repeated.
        /// </summary>
        private static bool IsToBeAcquired(InjectionStatus status)
        {
            return status == InjectionStatus.Pending ||
                   status == InjectionStatus.AcquisitionStarted ||
                   status == InjectionStatus.Error ||
                   status == InjectionStatus.Stopped;
        }
    }
}
