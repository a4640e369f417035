namespace Brimerel.Xcalibur.Service.Contracts.Workflow
{
    // The host's workflow controller; the job executors are handed one when they are created
    public interface IWorkflowController
    {
    }
}
