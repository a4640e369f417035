/*
 * Root context type, holding only whether the workflow has been terminated.
 */
namespace Brimerel.Xcalibur.Common.Models.Workflow
{
    public abstract class WorkflowContextBase
    {
        public bool IsTerminated { get; set; }
    }
}
