using Brimerel.Xcalibur.Common.Models.Experiment;

namespace Brimerel.Xcalibur.Service.Contracts.Workflow
{
    public interface IWorkflowControllerData
    {
        string JobId { get; }

        IExperiment Experiment { get; }
    }
}
