/*
 * Points in a workflow where an error can arise, reported as Source in InjectionErrorEventArgs.
 */
namespace Brimerel.Xcalibur.Common.Models.Workflow
{
    public enum WorkflowTiming
    {
        PreSequence,
        PostSequence,
        InjectionCompleted,
        NextInjection,
        UnexpectedError
    }
}
