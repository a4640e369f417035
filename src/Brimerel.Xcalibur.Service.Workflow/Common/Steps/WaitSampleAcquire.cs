/*
 * Waits for the instrument's SampleAcquire for the injection, polling until it comes, the
 * injection is interrupted or the run ends. An overlap error seen meanwhile stops the controller
 * through InjectionInterrupted.
 */
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class WaitSampleAcquire : RunStepBase
    {
        public WaitSampleAcquire(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override async Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            await WaitForNotification(controller, "SampleAcquire", () => InjectionInterrupted(controller));
        }
    }
}
