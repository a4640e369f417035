/*
 * Job queue contract: Submit turns a work item into a JobItem, Cancel takes a job id and returns a
 * bool, and JobItemCollectionChanged reports adds and removes.
 */
using System;
using System.Collections.Generic;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Common.Models.WorkItem;

namespace Brimerel.Xcalibur.Service.Contracts.Queue
{
    public interface IJobProcessEngine
    {
        event EventHandler<JobItemCollectionChangedEventArgs> JobItemCollectionChanged;

        IEnumerable<JobItemHeader> CurrentJobs { get; }

        JobItem Submit(WorkflowWorkItemBase workItem);

        bool Cancel(string jobId);
    }
}
