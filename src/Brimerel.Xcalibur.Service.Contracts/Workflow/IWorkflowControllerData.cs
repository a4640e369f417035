/*
 * Contract for data that exposes the id of its job.
 */
namespace Brimerel.Xcalibur.Service.Contracts.Workflow
{
    public interface IWorkflowControllerData
    {
        string JobId { get; }
    }
}
