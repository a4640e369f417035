using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class PreAcquisition : RunStepBase
    {
        public PreAcquisition(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override async Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            // An injection that failed is acquired again once the user has had time to see the error
            if (controller.Experiment.Injections[data.CurrentInjection].Status == InjectionStatus.Error)
            {
                await Task.Delay(data.PreAcquisitionUserErrorDelay);
            }

            controller.UpdateInjectionStatus(data.CurrentInjection, InjectionStatus.Started);
        }
    }
}
