/*
 * Wraps another job repository and passes each call straight through to it. After a successful
 * Add, Update or Delete it raises JobsMutated, while reads raise nothing. The event fires only
 * after the inner call returns, so an exception from the inner repository means no event.
 */
using System;
using System.Collections.Generic;
using DraneRia.Core.Data;
using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories
{
    public sealed class ObservableJobRepository : IJobRepository
    {
        private readonly IJobRepository _inner;

        public ObservableJobRepository(IJobRepository inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// Handlers run synchronously on the caller's thread with this wrapper as sender, and an
        /// exception from a handler leaves the caller after the change is already stored.
        /// </summary>
        public event EventHandler JobsMutated;

        public int Add(Job job)
        {
            // The new id is kept until handlers have run, so they already see the stored job.
            var id = _inner.Add(job);
            JobsMutated?.Invoke(this, EventArgs.Empty);
            return id;
        }

        public Job GetById(int jobId)
        {
            return _inner.GetById(jobId);
        }

        public Job GetByTitle(string jobTitle)
        {
            return _inner.GetByTitle(jobTitle);
        }

        public IReadOnlyList<Job> GetAll()
        {
            return _inner.GetAll();
        }

        public void Update(Job job)
        {
            _inner.Update(job);
            JobsMutated?.Invoke(this, EventArgs.Empty);
        }

        public void Delete(int jobId)
        {
            _inner.Delete(jobId);
            JobsMutated?.Invoke(this, EventArgs.Empty);
        }
    }
}
