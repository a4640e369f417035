// Stand-in for the Xcalibur service's job queue (IJobProcessEngine): queues work items as jobs, starts a job when
// its trigger (the job id) arrives, runs it through the executor that the work item names, and cancels it
// through its CancellationToken.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.OwnedInstances;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Common.Models.WorkItem;
using Brimerel.Xcalibur.Service.Contracts.Queue;
using Brimerel.Xcalibur.Service.Contracts.Shared;
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Stubs
{
    public class JobProcessEngine : IJobProcessEngine, ISupportTriggerSource
    {
        private readonly object _lock = new object();
        private readonly List<JobItem> _jobs = new List<JobItem>();
        private readonly Dictionary<string, CancellationTokenSource> _runningJobs = new Dictionary<string, CancellationTokenSource>();
        private readonly Func<string, Owned<IJobExecutor>> _executorFactory;
        private readonly ILogger _logger;

        public JobProcessEngine(Func<string, Owned<IJobExecutor>> executorFactory, ILoggerFactory loggerFactory)
        {
            _executorFactory = executorFactory;
            _logger = loggerFactory.CreateLogger("JobQueue");
        }

        public event EventHandler<JobItemCollectionChangedEventArgs> JobItemCollectionChanged;

        public IEnumerable<JobItemHeader> CurrentJobs
        {
            get
            {
                lock (_lock)
                {
                    return _jobs.ToList();
                }
            }
        }

        public JobItem Submit(WorkflowWorkItemBase workItem)
        {
            var job = new JobItem { Id = Guid.NewGuid().ToString(), WorkItem = workItem };
            lock (_lock)
            {
                _jobs.Add(job);
            }

            JobItemCollectionChanged?.Invoke(this, new JobItemCollectionChangedEventArgs(ChangeOperation.Add, job));
            return job;
        }

        public bool Cancel(string jobId)
        {
            CancellationTokenSource cancellation;
            lock (_lock)
            {
                if (!_jobs.Any(j => j.Id == jobId))
                {
                    return false;
                }

                _runningJobs.TryGetValue(jobId, out cancellation);
            }

            cancellation?.Cancel();
            Remove(jobId);
            return true;
        }

        public void SetTriggerSource(ITriggerSource triggerSource)
        {
            triggerSource.Triggered += (sender, data) => Start(data as string);
        }

        private void Start(string jobId)
        {
            var cancellation = new CancellationTokenSource();
            JobItem job;
            lock (_lock)
            {
                job = _jobs.FirstOrDefault(j => j.Id == jobId);
                if (job == null || _runningJobs.ContainsKey(jobId))
                {
                    return;
                }

                _runningJobs[jobId] = cancellation;
            }

            Task.Run(async () =>
            {
                try
                {
                    using var executor = _executorFactory(job.WorkItem.JobType);
                    var error = await executor.Value.Process(job, cancellation.Token, null);
                    if (error != null)
                    {
                        _logger.LogError("Job {JobId} failed: {Error}", jobId, error);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Job {JobId} failed", jobId);
                }
                finally
                {
                    lock (_lock)
                    {
                        _runningJobs.Remove(jobId);
                    }

                    Remove(jobId);
                }
            });
        }

        private void Remove(string jobId)
        {
            JobItem job;
            lock (_lock)
            {
                job = _jobs.FirstOrDefault(j => j.Id == jobId);
                if (job == null)
                {
                    return;
                }

                _jobs.Remove(job);
            }

            JobItemCollectionChanged?.Invoke(this, new JobItemCollectionChangedEventArgs(ChangeOperation.Remove, job));
        }
    }
}
