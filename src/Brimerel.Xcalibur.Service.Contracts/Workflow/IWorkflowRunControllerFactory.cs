/*
 * Creates a run controller from a job id and a type string.
 */
namespace Brimerel.Xcalibur.Service.Contracts.Workflow
{
    public interface IWorkflowRunControllerFactory
    {
        IWorkflowRunController Create(string jobId, string type);
    }
}
