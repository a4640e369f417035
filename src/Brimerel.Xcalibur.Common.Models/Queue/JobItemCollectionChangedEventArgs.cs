/*
 * Reports one job item added to or removed from the job collection.
 */
using System;

namespace Brimerel.Xcalibur.Common.Models.Queue
{
    public class JobItemCollectionChangedEventArgs : EventArgs
    {
        public JobItemCollectionChangedEventArgs(ChangeOperation operation, JobItem jobItem)
        {
            Operation = operation;
            JobItem = jobItem;
        }

        public ChangeOperation Operation { get; }

        public JobItem JobItem { get; }
    }
}
