using System.Linq;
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

        // A SampleComplete that the instrument reported before the run's job ended still completes the injection
        protected override bool RunsAfterEnd => true;

        protected override async Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            if (!controller.InjectionStopRequested &&
                await WaitForNotification(controller, "SampleComplete", () => InjectionInterrupted(controller)))
            {
                // The last injection whose acquisition started: a skip may have moved the current injection on
                var injection = controller.Experiment.Injections.Take(data.CurrentInjection + 1).ToList()
                    .FindLastIndex(i => i.Status == InjectionStatus.AcquisitionStarted);
                if (injection > -1)
                {
                    controller.UpdateInjectionStatus(injection, InjectionStatus.Completed);
                }
            }
        }
    }
}
