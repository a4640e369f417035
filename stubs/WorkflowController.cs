// Stand-in for the Xcalibur service's workflow controller (IWorkflowController), which the job executors are handed.
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Stubs
{
    public class WorkflowController : IWorkflowController
    {
    }
}
