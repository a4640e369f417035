/*
 * Injection step that has the run controller prepare the acquisition from the run's context, then
 * start it. It returns at once and does not wait for the instrument.
 */
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class DoAcquisition : RunStepBase
    {
        public DoAcquisition(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            controller.DoAcquisitionPrep(data);
            controller.StartAcquisition();
            return Task.CompletedTask;
        }
    }
}
