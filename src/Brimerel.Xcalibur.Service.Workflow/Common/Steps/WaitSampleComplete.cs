using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class WaitSampleComplete : RunStepBase
    {
        public WaitSampleComplete(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override async Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            if (!controller.InjectionStopRequested &&
                await WaitForNotification(controller, "SampleComplete", () => InjectionInterrupted(controller)))
            {
                controller.UpdateInjectionStatus(data.CurrentInjection, InjectionStatus.Completed);
            }
        }
    }
}
