/*
 * Runs one job item asynchronously, observing a cancellation token and reporting progress, and
 * returns a string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Service.Contracts.Queue
{
    public interface IJobExecutor
    {
        Task<string> Process(JobItem jobItem, CancellationToken cancellationToken, IProgress<ProgressChangedEventArgs> progress);
    }
}
