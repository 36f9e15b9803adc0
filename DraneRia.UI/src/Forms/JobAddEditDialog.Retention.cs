using System;
using DraneRia.Core.Models;

namespace DraneRia.UI.Forms
{
    public partial class JobAddEditDialog
    {
        /// <summary>
        /// Loads the Retention step from the job: retention days and deletion mode, the recovery
        /// test and the RPO override, which the save writes back.
        /// </summary>
        private void PopulateRetentionFieldsFromJob(Job job)
        {
            _retentionDaysNumeric.Value = Math.Max(_retentionDaysNumeric.Minimum, Math.Min(_retentionDaysNumeric.Maximum, job.RetentionDays));
            _retentionPermanentRadio.Checked = job.RetentionDeletionMode == "Permanent";
            _retentionRecycleBinRadio.Checked = job.RetentionDeletionMode == "RecycleBin";
            _recoveryTestEnabledCheckBox.Checked = job.RecoveryTestEnabled;
            _rpoOverrideCheckBox.Checked = job.RpoThresholdHours != null;
            if (job.RpoThresholdHours is int hours)
                _rpoHoursNumeric.Value = Math.Max(_rpoHoursNumeric.Minimum, Math.Min(_rpoHoursNumeric.Maximum, hours));
        }
    }
}
