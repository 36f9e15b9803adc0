using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories;

public interface IJobRepository
{
    /// <summary>Inserts the job and returns its new JobId.</summary>
    int Add(Job job);
    Job? GetById(int jobId);
    Job? GetByTitle(string jobTitle);
    IReadOnlyList<Job> GetAll();
    void Update(Job job);
    void Delete(int jobId);
}
