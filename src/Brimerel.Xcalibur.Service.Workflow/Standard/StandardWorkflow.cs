/*
 * Shorter run than CommonWorkflow: a start step, then per injection only the acquire and wait
 * steps, then the end step. It has no startup or shutdown method, no post-acquisition handling and
 * no resume waits.
 */
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Workflow.Standard.Steps;
using WorkflowCore.Interface;

namespace Brimerel.Xcalibur.Service.Workflow.Standard
{
    public class StandardWorkflow : IWorkflow<StandardContext>
    {
        public string Id => "StandardWorkflow";

        public int Version => 1;

        public void Build(IWorkflowBuilder<StandardContext> builder)
        {
            // The loop stops when a step finds the run ended and sets IsTerminated, or after
            // InjectionCount passes.
            builder
                .StartWith<StartExperiment>()
                .While(data => !data.IsTerminated && data.CurrentInjection + 1 < data.InjectionCount).Do(injection => injection
                    .StartWith<RunInjection>()
                    .Then<PreAcquisition>()
                    .Then<DoAcquisition>()
                    .Then<WaitSampleAcquire>()
                    .Then<WaitSampleComplete>())
                .Then<EndExperiment>();
        }
    }
}
