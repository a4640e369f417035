/*
 * Waits for the SampleComplete of a startup or shutdown acquisition. It gives up without taking
 * notifications if an injection stop is requested or the run ends.
 */
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class WaitStartupShutdownEnd : RunStepBase
    {
        public WaitStartupShutdownEnd(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override async Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            await WaitForNotification(controller, "SampleComplete", () => controller.InjectionStopRequested);
        }
    }
}
