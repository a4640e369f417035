/*
 * Builds the full experiment run as a WorkflowCore workflow over CommonContext: a start step, an
 * optional startup method, one pass per injection, an optional shutdown method, then the end step.
 * Each step reads the shared context and the run controller. A step that finds the run ended sets
 * IsTerminated, which stops the injection loop and skips shutdown.
 */
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Workflow.Common.Steps;
using WorkflowCore.Interface;

namespace Brimerel.Xcalibur.Service.Workflow.Common
{
    public class CommonWorkflow : IWorkflow<CommonContext>
    {
        public string Id => "CommonWorkflow";

        public int Version => 1;

        public void Build(IWorkflowBuilder<CommonContext> builder)
        {
            // RunInjection increments CurrentInjection first, so with InjectionCount 3 and
            // CurrentInjection at -1 before the loop, the passes run injections 0, 1 and 2. The
            // shutdown block reuses the startup steps with IsShutdown set to true.
            builder
                .StartWith<StartExperiment>()
                .If(data => data.HasStartupMethod).Do(startup => startup
                    .StartWith<WaitStartupShutdownBegin>()
                    .Then<WaitStartupShutdownEnd>()
                    .Then<WaitStartupShutdownResume>())
                .While(data => !data.IsTerminated && data.CurrentInjection + 1 < data.InjectionCount).Do(injection => injection
                    .StartWith<RunInjection>()
                    .Then<PreAcquisition>()
                    .Then<DoAcquisition>()
                    .Then<WaitSampleAcquire>()
                    .Then<WaitSampleComplete>()
                    .Then<PostAcquisition>()
                    .Then<WaitWorkflowResume>()
                    .Then<WaitInjectionResume>())
                .If(data => data.HasShutdownMethod && !data.IsTerminated).Do(shutdown => shutdown
                    .StartWith<WaitStartupShutdownBegin>()
                        .Input(step => step.IsShutdown, data => true)
                    .Then<WaitStartupShutdownEnd>()
                    .Then<WaitStartupShutdownResume>())
                .Then<EndExperiment>();
        }
    }
}
