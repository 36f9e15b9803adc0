/*
 * Adds one example job on first use. If JobRepository already returns any job, nothing happens.
 * Otherwise a single inactive Folder job is added that points at the user's Documents folder.
 */
using System;
using System.IO;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Data
{
    public sealed class SampleDataSeeder
    {
        private const string ExampleJobTitle = "Example - Documents Folder Backup";

        private readonly SqliteConnectionFactory _connectionFactory;

        public SampleDataSeeder(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public void SeedIfEmpty()
        {
            var jobRepository = new JobRepository(_connectionFactory);
            // The check counts any job, not the example's title, so the example comes back
            // whenever every job has been deleted.
            if (jobRepository.GetAll().Count > 0)
                return;

            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // StartDateTime is today's midnight plus one day plus 17 hours, i.e. 17:00 tomorrow in
            // local time.
            jobRepository.Add(new Job
            {
                JobTitle = ExampleJobTitle,
                JobDetails = "Sample job created on first launch to show how a Folder backup job is set up. Left Inactive on purpose — edit it to point at real data and re-activate it, or delete it once you've created your own jobs.",
                JobType = "Folder",
                IsInactive = true,
                SourceFolder = documents,
                DestinationFolder = Path.Combine(documents, "TeltalixBackups"),
                StorageFormat = "SameStructure",
                EveryDays = 1,
                StartDateTime = DateTime.Today.AddDays(1).AddHours(17),
                Status = "Inactive",
            });
        }
    }
}
