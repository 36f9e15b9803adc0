/*
 * Builds the full AppServices on a temp install directory, as the program's start does. The first
 * test logs in as admin with an empty password, creates and shows the main shell on UiThread, and
 * then runs a Folder job through the app's own scheduler. It checks the Backup row, the
 * LastRunResult and the licensee name taken from install-config.ini. The second test backdates the
 * trial start and checks that the gate blocks a run of the sample job.
 */
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.UI;
using DraneRia.UI.Forms;
using Xunit;

namespace DraneRia.Tests;

public class StartTests
{
    [Fact]
    public void TheStartBuildsTheShellAndEveryServiceAndAJobRunFromItIsRecorded()
    {
        string installDirectory = Path.Combine(Path.GetTempPath(), "dorrarel-start-" + Guid.NewGuid().ToString("N"));
        string source = Path.Combine(installDirectory, "data");
        Directory.CreateDirectory(source);
        File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
        // AppServices reads this file at construction; its CompanyName is later checked as the
        // LicenseTo setting.
        File.WriteAllText(Path.Combine(installDirectory, "install-config.ini"), "CompanyName=Acme Ltd\nComputerName=FRONT-DESK\n");

        using var services = new AppServices(installDirectory, Path.Combine(installDirectory, "appdata.db"));
        services.StartBackgroundServices(isStartupLaunch: false);
        User admin = services.AuthService.Authenticate("admin", "")!;
        MainShell? shell = null;
        // The shell is made on UiThread because Mono's WinForms serves only the thread that made
        // the first control.
        UiThread.Run(() =>
        {
            shell = services.CreateMainShell(new CurrentUserSession(admin, services.UserRightsRepository));
            shell.Show();
        });

        var job = new Job
        {
            JobTitle = "Start check", JobType = JobTypes.Folder, SourceFolder = source, StorageFormat = "CompressedZip",
            DestinationFolder = Path.Combine(installDirectory, "backups"), StartDateTime = DateTime.Today, RetentionDeletionMode = "Permanent"
        };
        job.JobId = services.JobRepository.Add(job);
        // Result blocks the test thread until the run ends; the job was stored through the same
        // repository the scheduler reads.
        JobExecutionOutcome outcome = services.JobSchedulerService.ExecuteJobAsync(job, isManualRun: true).Result;

        Assert.True(outcome.Success, outcome.Message);
        Assert.Single(services.EventLogRepository.Search(job.JobId, "Successful", null, null, "Backup"));
        Assert.Equal("Success", services.JobRepository.GetById(job.JobId)!.LastRunResult);
        Assert.Equal("Acme Ltd", services.AppSettingsRepository.Get("LicenseTo"));
        // The shell is prepared for exit, closed and disposed on the same UI thread that created
        // it.
        UiThread.Run(() =>
        {
            shell!.PrepareForApplicationExit();
            shell.Close();
            shell.Dispose();
        });
    }

    [Fact]
    public void AnExpiredTrialStopsTheRunsOfTheStartsScheduler()
    {
        string installDirectory = Path.Combine(Path.GetTempPath(), "dorrarel-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(installDirectory);
        using var services = new AppServices(installDirectory, Path.Combine(installDirectory, "appdata.db"));
        // Fifteen days back makes IsExecutionAllowed return false.
        services.AppSettingsRepository.Set("TrialStartedUtc", DateTime.UtcNow.AddDays(-15).ToString("o"));
        // A fresh database holds exactly one job, the sample.
        Job sample = services.JobRepository.GetAll().Single();

        Assert.False(services.IsExecutionAllowed());
        JobExecutionOutcome outcome = services.JobSchedulerService.ExecuteJobAsync(sample, isManualRun: true).Result;
        Assert.False(outcome.Success);
        // The blocked run leaves LastRun unset.
        Assert.Null(services.JobRepository.GetById(sample.JobId)!.LastRun);
    }
}
