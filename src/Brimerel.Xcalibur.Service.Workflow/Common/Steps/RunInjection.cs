/*
 * First step of each injection pass: it moves to the next injection and clears the stop flag left
 * by the one before.
 */
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Workflow.Common.Steps
{
    public class RunInjection : RunStepBase
    {
        public RunInjection(IWorkflowRunHost runHost)
            : base(runHost)
        {
        }

        protected override Task Run(IWorkflowRunController controller, ExperimentWorkflowContextBase data)
        {
            // WaitInjectionResume may have stepped this back by one, so an injection that must be
            // acquired again returns here.
            data.CurrentInjection++;
            controller.InjectionStopRequested = false;
            return Task.CompletedTask;
        }
    }
}
