/*
 * Workflow controller data that also exposes the injection currently being run.
 */
using Brimerel.Xcalibur.Common.Models.Experiment;

namespace Brimerel.Xcalibur.Service.Contracts.Workflow
{
    public interface ILinearWorkflowControllerData : IWorkflowControllerData
    {
        IInjection CurrentInjection { get; }
    }
}
