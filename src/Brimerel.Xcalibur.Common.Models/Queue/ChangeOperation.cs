/*
 * Tells whether a job item was added to or removed from the job collection.
 */
namespace Brimerel.Xcalibur.Common.Models.Queue
{
    public enum ChangeOperation
    {
        Add,
        Remove
    }
}
